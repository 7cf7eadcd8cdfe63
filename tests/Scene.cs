using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

// Console.Error, Time and the native stand-in's clock are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace live2d.Euclid.Tests
{
	/// <summary>
	/// What the engine would give the start: a body with a "Head" joint at (0, 1.6, 0), a camera in
	/// front of it, and the assets of a model file.
	/// </summary>
	internal sealed class Scene
	{
		/// <summary>
		/// A face, a mouth clipped by it, a guide with the all-zero resource id, and one Animation bone.
		/// The canvas is 1024 x 2048 with scale 2, so a piece's scale is 2 / 1024.
		/// </summary>
		internal const string Sample = @"# test model
canvas 1024 2048 2 0 0.25 0 Head
parameter PARAM_JOINT_X 0 -90 90
parameter PARAM_JOINT_Y 0 -90 90
parameter PARAM_MOUTH 0.5 0 1
texture 11111111-1111-1111-1111-111111111111 face.png
texture 22222222-2222-2222-2222-222222222222 mouth.png
artmesh Face 11111111-1111-1111-1111-111111111111 10 1 1 0 0 0.5
positions 412 1024 612 1024 612 1224
uvs 0 0 1 0 1 1
indices 0 1 2
artmesh Mouth 22222222-2222-2222-2222-222222222222 20 1 0.8 0.1 3 0.25
positions 462 1074 562 1074 562 1124
uvs 0 0 1 0.5 1 1
indices 0 2 1
stencil Face 1
artmesh Guide 00000000-0000-0000-0000-000000000000 30 1 1 0 0 0
positions 0 0 1 0 1 1
uvs 0 0 1 0 1 1
indices 0 1 2
bone Neck Head 1
";

		internal const string FaceId = "11111111-1111-1111-1111-111111111111";

		/// <summary>The Sample's canvas, parameters and textures, with the given pieces.</summary>
		internal static string File(params string[] artmeshes)
		{
			return Sample.Substring(0, Sample.IndexOf("artmesh")) + string.Concat(artmeshes);
		}

		/// <summary>A piece with the face texture; state is "needToDraw opacity depth".</summary>
		internal static string Artmesh(string id, string state, params string[] stencils)
		{
			return "artmesh " + id + " " + FaceId + " 10 " + state + " 0 0\npositions 412 1024 612 1024 612 1224\nuvs 0 0 1 0 1 1\nindices 0 1 2\n"
				+ string.Concat(stencils.Select(s => "stencil " + s + "\n"));
		}

		internal readonly GameObject Body = new GameObject("Body");
		internal readonly GameObject Head = new GameObject("Head");
		internal readonly GameObject Camera = new GameObject("Camera");
		internal readonly EuclidModelConfig Config;
		internal EuclidModel Model;

		internal Scene(string file = Sample, params string[] textures)
		{
			Head.transform.parent = Body.transform;
			Head.transform.position = new Vector3(0f, 1.6f, 0f);
			Camera.transform.position = new Vector3(0f, 1.6f, 2f);
			Config = new EuclidModelConfig
			{
				EuclidFile = new TextAsset(Encoding.UTF8.GetBytes(file)),
				BodyModel = Body.transform,
				HeadJointAxis = EuclidModelConfig.HeadJointAxisType.Y_up,
				ModelShader = Shader.Find("Model"),
				ClippingBaseShader = Shader.Find("ClippingBase"),
				ClippingModelShader = Shader.Find("ClippingModel"),
				ClippingMaskShader = Shader.Find("ClippingMask"),
			};
			foreach (string name in textures.Length == 0 ? new[] { "face", "mouth" } : textures)
			{
				Config.TextureList.Add(new Texture2D(1, 1) { name = name });
			}
		}

		/// <summary>The start's Start, as the engine calls it.</summary>
		internal EuclidModel Start()
		{
			Model = new GameObject("Model").AddComponent<EuclidModel>();
			Model.Config = Config;
			Model.CameraTransform = Camera.transform;
			Model.Start();
			return Model;
		}

		/// <summary>One frame of the engine: Update, then LateUpdate.</summary>
		internal void Frame()
		{
			Time.deltaTime = 1f / 60f;
			Time.time += Time.deltaTime;
			Model.Update();
			Model.LateUpdate();
		}

		internal Transform Anchor { get { return Model.transform.GetChild(0); } }

		internal GameObject Piece(string name)
		{
			for (int i = 0; i < Anchor.childCount; i++)
			{
				if (Anchor.GetChild(i).name == name) { return Anchor.GetChild(i).gameObject; }
			}
			return null;
		}

		internal static MeshRenderer Renderer(GameObject piece) { return piece.GetComponent<MeshRenderer>(); }

		internal static Vector3 FirstVertex(GameObject piece) { return piece.GetComponent<MeshFilter>().sharedMesh.vertices[0]; }

		/// <summary>Runs action and returns what it wrote to standard error (Debug's output).</summary>
		internal static string Log(Action action)
		{
			TextWriter saved = Console.Error;
			var log = new StringWriter();
			Console.SetError(log);
			try { action(); }
			finally { Console.SetError(saved); }
			return log.ToString();
		}
	}
}
