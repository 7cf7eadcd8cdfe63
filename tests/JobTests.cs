/*
 * Checks each job of the model components on a fresh Scene per test, using its Start, Frame,
 * Piece, Renderer and Log helpers in the engine's place. The jobs are reading parameters from the
 * file alone, placing pieces and materials on Start, following the camera in LateUpdate, queuing
 * values on a thread, reading and setting parameters, profiling, and teardown. Assertions read the
 * backend's parameters, the pieces under the anchor, their materials, property blocks and sorting
 * orders, and the native model's debug positions.
 */
using System;
using System.Linq;
using live2d.Euclid.SDKUnity.Native;
using live2d.Euclid.SDKUnity.Profiler;
using UnityEngine;
using Xunit;

namespace live2d.Euclid.Tests
{
	/// <summary>One test a job, through the start as the engine calls it.</summary>
	public class JobTests
	{
		/// <summary>
		/// These are the sample's three parameters in file order, with the joint range and the
		/// mouth default checked. J1 and J5 share this check, so the file-only read and the running
		/// backend must agree.
		/// </summary>
		static void AssertParameters(ParameterInfo[] info)
		{
			Assert.Equal(new[] { "PARAM_JOINT_X", "PARAM_JOINT_Y", "PARAM_MOUTH" }, info.Select(p => p.Name));
			Assert.Equal((-90f, 90f), (info[0].MinimumValue, info[0].MaximumValue));
			Assert.Equal((0.5f, 0f, 1f), (info[2].DefaultValue, info[2].MinimumValue, info[2].MaximumValue));
		}

		[Fact]
		public void J1_ListsParametersFromTheFileAlone()
		{
			AssertParameters(EuclidModelBackend.GetParametersInfo(new Scene().Config));
		}

		[Fact]
		public void J2_StartPutsTheModelIntoTheScene()
		{
			var scene = new Scene();
			// Log captures what Start writes, so the warning for the dropped "Guide" art mesh can
			// be checked.
			string log = Scene.Log(() => scene.Start());

			EuclidModelConfig config = scene.Config;
			Assert.Same(scene.Head.transform, config.RootJoint);
			Assert.Same(scene.Head.transform, config.rootOffset.parent);
			Assert.Equal(1.85f, config.rootOffset.position.y, 4);
			Assert.Equal(new[] { "Face", "Mouth", "BaseMask:Mouth", "Mask:Face of Mouth" },
				Enumerable.Range(0, scene.Anchor.childCount).Select(i => scene.Anchor.GetChild(i).name));
			Assert.Contains("Drop ArtMesh \"Guide\"", log);

			GameObject face = scene.Piece("Face"), mouth = scene.Piece("Mouth");
			// A scale of 2/1024 makes 1024 model units span 2 world units.
			Assert.Equal(2f / 1024f, face.transform.localScale.x);
			Material faceMaterial = Scene.Renderer(face).sharedMaterial, mouthMaterial = Scene.Renderer(mouth).sharedMaterial;
			Assert.Equal(("Model", "face", 10), (faceMaterial.shader.name, faceMaterial.mainTexture.name, faceMaterial.GetInt("_BlendDstColor")));
			Assert.Equal(("ClippingModel", "mouth", 1), (mouthMaterial.shader.name, mouthMaterial.mainTexture.name, mouthMaterial.GetInt("_BlendDstColor")));
			int id = scene.Model.Backend.eModelNative.InternalModelId;
			// Stencil references come from the model id: id*2+1 for the base mask and id*2+2 for
			// the clipped mesh, so id 3 gives 7 and 8.
			Assert.Equal(id * 2 + 2, mouthMaterial.GetInt("_StencilRef2"));

			var block = new MaterialPropertyBlock();
			Scene.Renderer(mouth).GetPropertyBlock(block);
			Assert.Equal(0.25f, block.GetFloat(Shader.PropertyToID("_AlphaThreshold")));

			Material baseMaterial = Scene.Renderer(scene.Piece("BaseMask:Mouth")).sharedMaterial;
			Assert.Equal(("ClippingBase", id * 2 + 1), (baseMaterial.shader.name, baseMaterial.GetInt("_StencilRef1")));
			GameObject mask = scene.Piece("Mask:Face of Mouth");
			Material maskMaterial = Scene.Renderer(mask).sharedMaterial;
			Assert.Equal(("ClippingMask", "face"), (maskMaterial.shader.name, maskMaterial.mainTexture.name));
			// Same, not Equal: the mask draws with Face's own mesh object.
			Assert.Same(face.GetComponent<MeshFilter>().sharedMesh, mask.GetComponent<MeshFilter>().sharedMesh);
		}

		[Fact]
		public void J3_LateUpdateFollowsTheCamera()
		{
			// An extra line binds a Chin bone to a Jaw joint, and the Jaw object is put under the
			// head before Start.
			var scene = new Scene(Scene.Sample + "bone Chin Jaw 1\n");
			var jaw = new GameObject("Jaw");
			jaw.transform.parent = scene.Head.transform;
			jaw.transform.position = new Vector3(0f, 1.5f, 0.1f);
			scene.Start();
			// From 1.5 to the left and 1.5 ahead, the camera is 45 degrees off, so PARAM_JOINT_X
			// reads -45 and the anchor's yaw wraps to 315.
			scene.Camera.transform.position = new Vector3(-1.5f, 1.6f, 1.5f);
			scene.Frame();

			EuclidModelBackend backend = scene.Model.Backend;
			Assert.Equal(-45f, backend.getParameterValue("PARAM_JOINT_X"), 3);
			Assert.Equal(0f, backend.getParameterValue("PARAM_JOINT_Y"), 3);
			Assert.Equal(1.85f, scene.Anchor.position.y, 4);
			Assert.Equal(315f, scene.Anchor.eulerAngles.y, 3);
			// Each Animation bone follows its own joint: Neck the head, Chin the jaw.
			float[] neck = new float[3], chin = new float[3];
			NativeInterface.ecdDebugGetProjectedPosition(backend.eModelNative.InternalModelId, 0, neck);
			NativeInterface.ecdDebugGetProjectedPosition(backend.eModelNative.InternalModelId, 1, chin);
			Assert.Equal((1.6f, 1.5f, 0.1f), (neck[1], chin[1], chin[2]));

			// Mouth: depth 0.1, scaled by 1 - 0.1 / the camera distance, drawn after its masks.
			GameObject mouth = scene.Piece("Mouth");
			// Depth 0.1 shrinks the mouth by 0.1 over the camera distance. At a distance of 2 the
			// scale is 0.95, so the first vertex x is 50 * 0.95 = 47.5, and z is 0.1 * 512 = 51.2.
			float scale = 1f - 0.1f / Vector3.Distance(scene.Anchor.position, scene.Camera.transform.position);
			Vector3 v = Scene.FirstVertex(mouth);
			Assert.Equal((512f - 462f) * scale, v.x, 3);
			Assert.Equal((1024f - 1074f) * scale, v.y, 3);
			Assert.Equal(0.1f * 1024f / 2f, v.z, 3);
			Assert.Equal((20, 18, 19), (Scene.Renderer(mouth).sortingOrder,
				Scene.Renderer(scene.Piece("BaseMask:Mouth")).sortingOrder, Scene.Renderer(scene.Piece("Mask:Face of Mouth")).sortingOrder));
			var block = new MaterialPropertyBlock();
			Scene.Renderer(mouth).GetPropertyBlock(block);
			Assert.Equal(new Color(1f, 1f, 1f, 0.8f), block.GetColor(Shader.PropertyToID("_Color")));

			// A head rolled by 30 degrees, seen from the front: the anchor takes the roll.
			scene.Head.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
			scene.Camera.transform.position = new Vector3(0f, 1.6f, 2f);
			scene.Frame();
			Assert.Equal(0f, backend.getParameterValue("PARAM_JOINT_X"), 3);
			Assert.Equal(30f, scene.Anchor.eulerAngles.z, 3);
		}

		[Fact]
		public void J4_ThreadedUpdateQueuesValuesAndLagsTheAnglesOneFrame()
		{
			var scene = new Scene();
			scene.Config.UseThread = true;
			scene.Start();
			EuclidModelBackend backend = scene.Model.Backend;
			try
			{
				scene.Frame();
				scene.Camera.transform.position = new Vector3(-1.5f, 1.6f, 1.5f);
				scene.Frame();
				// With the thread, both values wait in a queue: the read still gives the default
				// 0.5, and after the next frame the later value, 0.7, is the one that holds.
				backend.setParameterValue("PARAM_MOUTH", 0.2f);
				backend.setParameterValue("PARAM_MOUTH", 0.7f);
				Assert.Equal(0.5f, backend.getParameterValue("PARAM_MOUTH"));

				scene.Camera.transform.position = new Vector3(1.5f, 1.6f, 1.5f);
				scene.Frame();
				Assert.Equal(0.7f, backend.getParameterValue("PARAM_MOUTH"));
				Assert.Equal(45f, backend.getParameterValue("PARAM_JOINT_X"), 3);
				// The anchor still faces the camera of the frame before: on the left.
				Assert.Equal(315f, scene.Anchor.eulerAngles.y, 3);
			}
			finally
			{
				// In finally, so the threaded model is destroyed even when an assertion fails.
				scene.Model.OnDestroy();
			}
		}

		[Fact]
		public void J5_ReadsAndSetsARunningModelsParameters()
		{
			var scene = new Scene();
			EuclidModelBackend backend = scene.Start().Backend;

			AssertParameters(backend.getParametersInfo());
			Assert.Equal(0.5f, backend.getParameterValue("PARAM_MOUTH"));
			backend.setParameterValue("PARAM_MOUTH", 0.9f);
			Assert.Equal(0.9f, backend.getParameterValue("PARAM_MOUTH"));
		}

		[Fact]
		public void J6_ProfilerReportsEachBackendsTimes()
		{
			var scene = new Scene();
			scene.Start();
			var profiler = scene.Model.gameObject.AddComponent<ModelProfiler>();
			// Registered before the engine calls Start.
			profiler.Add(scene.Model.Backend);
			// A null backend adds nothing, so the count stays 1.
			profiler.Add(null);
			profiler.Start();
			Assert.Equal(1, profiler.Count);

			scene.Frame();
			scene.Frame();
			profiler.Collect();
			ModelProfiler.ModelStat stat = profiler.Single();
			Assert.Same(scene.Model.Backend, profiler[0].backend);
			Assert.True(stat.update > TimeSpan.Zero && stat.render > TimeSpan.Zero);
			// The render time is the native model's own cpuTimeOnRender, not a separate measure.
			Assert.Equal(scene.Model.Backend.eModelNative.cpuTimeOnRender, stat.render);

			profiler.Add(scene.Model.Backend);
			// A second Add of a backend already listed, then one Remove, leaves the list empty.
			profiler.Remove(scene.Model.Backend);
			Assert.Equal(0, profiler.Count);
		}

		[Fact]
		public void J7_CloseReleasesAndDestroyRemovesTheAnchor()
		{
			var scene = new Scene();
			scene.Start();
			scene.Frame();
			EuclidModelBackend backend = scene.Model.Backend;
			GameObject anchor = scene.Anchor.gameObject, face = scene.Piece("Face");

			backend.Close();
			Assert.Null(backend.eModelNative);
			// Calling Close a second time must not throw once the native model is gone.
			backend.Close();
			// Close leaves the anchor in the scene; only OnDestroy removes it, with the pieces
			// under it.
			Assert.True(anchor != null);

			scene.Model.OnDestroy();
			// Destroyed objects compare equal to null, so this checks that both are gone.
			Assert.True(anchor == null && face == null);
			Assert.Equal(0, scene.Model.transform.childCount);
		}
	}
}
