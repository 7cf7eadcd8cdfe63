/*
 * Plays the engine against one model file. It builds a body with a head at height 1.6 and a
 * camera. It fills a config with the file's bytes, four shaders and a placeholder texture for each
 * PNG beside the file, then prints the parameters read from that config alone. Next it starts the
 * model and a profiler and runs five frames with the camera moved round the head, printing joint
 * values and the anchor's angles after each. One more frame follows after the mouth is set, and
 * then it lists the pieces under the anchor, prints profiler times and destroys the model.
 */
using System;
using System.IO;
using System.Linq;
using live2d.Euclid;
using live2d.Euclid.SDKUnity.Profiler;
using UnityEngine;

/// <summary>
/// Plays the engine's part: builds a small scene and the assets, calls the components' callbacks for
/// a few frames while the camera moves round the head, and prints what came back.
/// Arguments: [model file] [--thread]
/// </summary>
static class Program
{
	static void Main(string[] args)
	{
		// The first argument not starting with "--" is the model path, so "Program face.euclid
		// --thread" loads face.euclid with threading on; with no such argument, Sample.euclid
		// beside the executable is used.
		string path = args.FirstOrDefault(a => !a.StartsWith("--")) ?? Path.Combine(AppContext.BaseDirectory, "Sample.euclid");

		// The scene: a body with a "Head" joint, and a camera.
		var body = new GameObject("Body");
		var head = new GameObject("Head");
		head.transform.parent = body.transform;
		head.transform.position = new Vector3(0f, 1.6f, 0f);
		var camera = new GameObject("Camera");

		// The assets, as a user attaches them.
		var config = new EuclidModelConfig
		{
			EuclidFile = new TextAsset(File.ReadAllBytes(path)),
			BodyModel = body.transform,
			HeadJointAxis = EuclidModelConfig.HeadJointAxisType.Y_up,
			UseThread = args.Contains("--thread"),
			ModelShader = Shader.Find("Model"),
			ClippingBaseShader = Shader.Find("ClippingBase"),
			ClippingModelShader = Shader.Find("ClippingModel"),
			ClippingMaskShader = Shader.Find("ClippingMask"),
		};
		// Sorting by path keeps the texture order the same on every run; each entry is a 1x1
		// placeholder that keeps only the file name without extension, so face.png becomes "face".
		foreach (string png in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(path)), "*.png").OrderBy(p => p))
		{
			config.TextureList.Add(new Texture2D(1, 1) { name = Path.GetFileNameWithoutExtension(png) });
		}

		Console.WriteLine("Parameters of " + Path.GetFileName(path) + ":");
		foreach (ParameterInfo p in EuclidModelBackend.GetParametersInfo(config))
		{
			Console.WriteLine("  {0}: default {1}, minimum {2}, maximum {3}", p.Name, p.DefaultValue, p.MinimumValue, p.MaximumValue);
		}

		var holder = new GameObject("Model");
		var model = holder.AddComponent<EuclidModel>();
		model.Config = config;
		model.CameraTransform = camera.transform;
		var profiler = holder.AddComponent<ModelProfiler>();
		// Backend exists only once Start has run, so the profiler can register it only after this
		// call.
		model.Start();
		profiler.Start();
		profiler.Add(model.Backend);
		// The holder has no children before Start, so this read must come after it.
		Transform anchor = holder.transform.GetChild(0);

		// The head is at (0, 1.6, 0): front is 2 units ahead on Z, left and right are 1.5 to each
		// side and 1.5 ahead (45 degrees off), and above and below are 1.5 units up or down.
		var views = new[]
		{
			("front", new Vector3(0f, 1.6f, 2f)),
			("left", new Vector3(-1.5f, 1.6f, 1.5f)),
			("right", new Vector3(1.5f, 1.6f, 1.5f)),
			("above", new Vector3(0f, 3.1f, 1.5f)),
			("below", new Vector3(0f, 0.1f, 1.5f)),
		};
		int frame = 0;
		foreach (var (view, position) in views)
		{
			camera.transform.position = position;
			Frame(model, ++frame);
			Console.WriteLine("frame {0} {1,-5}: PARAM_JOINT_X {2,7:F2}  PARAM_JOINT_Y {3,7:F2}  anchor {4}", frame, view,
				model.Backend.getParameterValue("PARAM_JOINT_X"), model.Backend.getParameterValue("PARAM_JOINT_Y"), anchor.eulerAngles);
		}

		// A frame runs before the read-back because with --thread a set value is queued and reads
		// back only after the next frame.
		model.Backend.setParameterValue("PARAM_MOUTH_OPEN", 0.8f);
		Frame(model, ++frame);
		Console.WriteLine("PARAM_MOUTH_OPEN set to 0.8, read back {0}", model.Backend.getParameterValue("PARAM_MOUTH_OPEN"));

		Console.WriteLine("Pieces:");
		for (int i = 0; i < anchor.childCount; i++)
		{
			GameObject piece = anchor.GetChild(i).gameObject;
			var renderer = piece.GetComponent<MeshRenderer>();
			Material material = renderer.sharedMaterial;
			Vector3[] vertices = piece.GetComponent<MeshFilter>().sharedMesh.vertices;
			Console.WriteLine("  {0,-20} renderer {1,-3}  order {2,3}  texture {3,-6} first vertex {4}", piece.name,
				renderer.enabled ? "on" : "off", renderer.sortingOrder, material != null && material.mainTexture != null ? material.mainTexture.name : "-",
				vertices.Length > 0 ? vertices[0].ToString() : "-");
		}

		profiler.Collect();
		foreach (ModelProfiler.ModelStat stat in profiler)
		{
			Console.WriteLine("Profiler: update {0:F3} ms, render {1:F3} ms", stat.update.TotalMilliseconds, stat.render.TotalMilliseconds);
		}

		model.OnDestroy();
	}

	static void Frame(EuclidModel model, int frame)
	{
		// A fixed 60 frames a second, so frame 3 gets time 0.05; Update comes before LateUpdate,
		// as in the engine's loop.
		Time.deltaTime = 1f / 60f;
		Time.time = frame * Time.deltaTime;
		model.Update();
		model.LateUpdate();
	}
}
