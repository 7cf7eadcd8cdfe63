/*
 * Owns the native body created from a config's Euclid file, with one body cached per
 * EuclidModelConfig by GetInstance. Backends read canvas size, offset, scale, root joint name and
 * parameter info through it, each a native call on the stored pointer. It also maps the config's
 * texture names to textures and hands out materials through a MaterialManager, so a texture name
 * resolves to a cached material per stencil and blend. Dispose releases the native body and the
 * Unity objects it made.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace live2d.Euclid.SDKUnity.Native
{
	/// <summary>
	/// Euclidの本体的扱い人形データマネージャを参照するモジュール
	/// </summary>
	internal class EuclidBody : IDisposable
	{
		internal readonly EuclidModelConfig configure;
		bool disposed;

		/// <summary>
		/// Zero before CreateBody and after disposal; the getters pass it to native calls as is.
		/// </summary>
		internal IntPtr InternalBodyPtr { get; private set; }



		MaterialManager materialMan;
		Material clippingBaseMaterial;

		internal bool IsClippingEnabled
		{
			get
			{
				// Clipping needs all three clipping shaders; any one missing turns it off.
				return configure.ClippingBaseShader != null && configure.ClippingModelShader != null && configure.ClippingMaskShader != null;
			}
		}

		Dictionary<string, Texture2D> texMatMap = new Dictionary<string, Texture2D>();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		private EuclidBody(EuclidModelConfig configure)
		{
			this.configure = configure;
			InternalBodyPtr = IntPtr.Zero;
			materialMan = new MaterialManager(configure);
		}

		/// <summary>
		/// The disposed flag makes this run once. An explicit Dispose destroys the shared rootOffset
		/// so a new body rebuilds it, and the clipping base material; the finalizer, off the main
		/// thread, leaves engine objects alone. Both release the native body.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (disposed) { return; }
			disposed = true;

			if (disposing && configure.rootOffset!=null)
			{
				UnityEngine.Object.Destroy(configure.rootOffset.gameObject);
				configure.rootOffset = null;
			}
			if (disposing && clippingBaseMaterial) { UnityEngine.Object.Destroy(clippingBaseMaterial); }

			if (InternalBodyPtr != IntPtr.Zero)
			{
				NativeInterface.ecdReleaseBody(InternalBodyPtr);
				InternalBodyPtr = IntPtr.Zero;
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~EuclidBody()
		{
			Dispose(false);
		}

		/// <summary>
		/// ファイルパスをもとにEuclidModelを取得する
		/// </summary>
		public static EuclidBody GetInstance(EuclidModelConfig configure)
		{
			// Repeat calls return the same body, so backends sharing a config share one native
			// body and its texture map.
			if (configure.euclidBody != null)
			{
				return configure.euclidBody;
			}
			else
			{
				EuclidBody instance = new EuclidBody(configure);
				instance.CreateBody();
				return configure.euclidBody = instance;
			}
		}

		/// <summary>
		/// Euclid ファイルを読み込みEuclidBodyの作成を行う
		/// </summary>
		private void CreateBody()
		{
			byte[] Data = configure.EuclidFile.bytes;
			// The texture map is built here only, from the texture list as it is now, so later
			// list changes do not reach this body.
			InternalBodyPtr = NativeInterface.ecdCreateBody(Data, Data.Length);
			initializeTexMatMap();
		}

		/// <summary>
		/// キャンバスのオフセットを取得
		/// </summary>
		public Vector3 GetCanvasOffset()
		{
			return new Vector3(
				NativeInterface.ecdGetCanvasOffsetXStatic(InternalBodyPtr),
				NativeInterface.ecdGetCanvasOffsetYStatic(InternalBodyPtr),
				NativeInterface.ecdGetCanvasOffsetZStatic(InternalBodyPtr)
				);
		}

		/// <summary>
		/// キャンバスの縦サイズを取得
		/// </summary>
		public uint GetCanvasHeight()
		{
			return NativeInterface.ecdGetCanvasHeightStatic(InternalBodyPtr);
		}

		/// <summary>
		/// キャンバスの横サイズを取得
		/// </summary>
		public float GetCanvasWidth()
		{
			return NativeInterface.ecdGetCanvasWidthStatic(InternalBodyPtr);
		}

		/// <summary>
		/// メッシュスケールを取得
		/// </summary>
		public float GetScale()
		{
			return NativeInterface.ecdGetCanvasScaleStatic(InternalBodyPtr);
		}

		/// <summary>
		/// rootJointの名前を取得する
		/// </summary>
		/// <returns name="jointName">Root Joint Name</returns>
		public string GetRootJointName()
		{
			// The buffer is sized by a separate length query, then filled by the native call and
			// decoded.
			byte[] buffer = new byte[NativeInterface.ecdGetCanvasRootJointNameLengthStatic(InternalBodyPtr)];
			NativeInterface.ecdGetCanvasRootJointNameStatic(InternalBodyPtr, buffer);
			return NativeInterface.GetString(buffer);
		}

		/// <summary>
		/// モデルが持つパラメータの情報を取得する
		/// </summary>
		public ParameterInfo[] GetParametersInfo()
		{
			int paramNum = NativeInterface.ecdGetParameterNumStatic(InternalBodyPtr);
			ParameterInfo[] parametersInfo = new ParameterInfo[paramNum];

			for (int i = 0; i < paramNum; ++i)
			{
				// Each parameter gets its own length query to size the name buffer before the info
				// call fills name, default, minimum and maximum.
				byte[] cs = new byte[NativeInterface.ecdGetParameterNameLengthStatic(InternalBodyPtr, i)];


				float value;
				float minValue;
				float maxValue;
				NativeInterface.ecdGetParameterInfoStatic(InternalBodyPtr, i, cs, out value, out minValue, out maxValue);

				parametersInfo[i] = new ParameterInfo (NativeInterface.GetString(cs), value, minValue, maxValue);
			}

			return parametersInfo;
		}

		private void initializeTexMatMap()
		{
			foreach (Texture2D tex in configure.TextureList)
			{
				if (tex == null) { continue; }
				// Dictionary.Add throws on two textures with the same name; null entries are
				// skipped.
				texMatMap.Add(tex.name, tex);
			}
		}

		internal Material GetMaterial(string name, MaterialManager.StencilMode stencil, MaterialManager.BlendMode blend = MaterialManager.BlendMode.None)
		{
			Texture2D tex;
			// An unknown texture name yields null rather than a material.
			return texMatMap.TryGetValue(name, out tex) ? materialMan.Get(tex, stencil, blend) : null;
		}

		internal Material GetClippingBaseMaterial()
		{
			// Unity's bool check is false for a destroyed material as well as null, so a new one
			// is made on demand.
			if (!clippingBaseMaterial) { clippingBaseMaterial = new Material(configure.ClippingBaseShader); }
			return clippingBaseMaterial;
		}
	}
}
