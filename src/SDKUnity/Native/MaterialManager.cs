/*
 * Caches one material per texture, stencil mode and blend mode, creating it from the shader the
 * config gives for that stencil and setting its texture and blend once.
 */
using System.Collections.Generic;
using UnityEngine;
using live2d.Euclid.SDKUnity.Native.Extentions;


namespace live2d.Euclid.SDKUnity.Native
{
	internal struct MaterialManager
	{
		readonly EuclidModelConfig configure;

		/// <summary>
		/// The struct holds only a dictionary reference, so copies share one cache.
		/// </summary>
		Dictionary<Variant, Material> materials;

		public MaterialManager(EuclidModelConfig configure)
		{
			this.configure = configure;
			materials = new Dictionary<Variant, Material>();
		}

		/// <summary>
		/// Variant を引数に取る Get()
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public Material Get(Variant key)
		{
			StencilMode m = key.stencil;
			// Base and Mask ignore blend: the key's blend is forced to None, so e.g. Mask with Add
			// and Mask with Screen share one material.
			if (m == StencilMode.Base || m == StencilMode.Mask)
			{
				key.blend = BlendMode.None;
			}

			if (materials.ContainsKey(key))
			{
				return materials[key];
			}
			else
			{
				// The new material is configured before being stored, so later lookups return it
				// ready.
				return materials[key] = Create(key.stencil).SetMainTexture(key.texture).SetBlendMode(key.blend);
			}
		}

		public Material Get(Texture2D texture, StencilMode stencil, BlendMode blend)
		{
			return Get(new Variant
			{
				texture = texture,
				stencil = stencil,
				blend = blend,
			});

		}

		private Material Create(StencilMode stencil)
		{
			switch (stencil)
			{
			case StencilMode.None: return new Material(configure.ModelShader);
			case StencilMode.Base: return new Material(configure.ClippingBaseShader);
			case StencilMode.Mask: return new Material(configure.ClippingMaskShader);
			case StencilMode.Model: return new Material(configure.ClippingModelShader);
			default:
				Debug.LogErrorFormat("[Live2D Euclid] -- INTERNAL ERROR -- Unknown stencil mode ({0}) supplied.", stencil);
				return null;
			}
		}

		public enum BlendMode
		{
			None = -1,
			Normal = 0,
			Screen,
			Multiply,
			Add,
		}

		public enum StencilMode
		{
			None = 0,
			Base = 1,
			Mask = 2,
			Model = 3,
		}

		/// <summary>
		/// The cache key; struct equality compares texture, stencil and blend field by field.
		/// </summary>
		internal struct Variant
		{
			public Texture2D texture;
			public StencilMode stencil;
			public BlendMode blend;
		}
	}
}
