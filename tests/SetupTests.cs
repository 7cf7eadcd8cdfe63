/*
 * Tests what EuclidModel.Start needs before any piece exists. It looks for the joint that the
 * model file's canvas line names under BodyModel, falls back when none is found, and stops when
 * there are no textures. The file also checks MaterialManager's cache for each texture, stencil
 * mode and blend mode, and the blend factors that SetBlendMode writes. Scene.Log captures standard
 * error where a warning or error is expected.
 */
using live2d.Euclid.SDKUnity.Native;
using live2d.Euclid.SDKUnity.Native.Extentions;
using UnityEngine;
using Xunit;
using BlendMode = live2d.Euclid.SDKUnity.Native.MaterialManager.BlendMode;
using StencilMode = live2d.Euclid.SDKUnity.Native.MaterialManager.StencilMode;

namespace live2d.Euclid.Tests
{
	/// <summary>What putting a model into the scene rests on: the root joint, the checks, the materials.</summary>
	public class SetupTests
	{
		[Fact]
		public void RootJoint_SearchIsDepthFirstAndTheFirstMatchWins()
		{
			var scene = new Scene();
			var spine = new GameObject("Spine");
			var deepHead = new GameObject("Head");
			// Head is detached and re-attached after Spine, so Spine comes first among Body's
			// children. A depth-first search therefore meets Spine's Head before Body's own Head.
			scene.Head.transform.parent = null;
			spine.transform.parent = scene.Body.transform;
			deepHead.transform.parent = spine.transform;
			scene.Head.transform.parent = scene.Body.transform;
			scene.Start();
			Assert.Same(deepHead.transform, scene.Config.RootJoint);
		}

		[Fact]
		public void RootJoint_AnAssignedJointIsKept()
		{
			var scene = new Scene();
			var joint = new GameObject("Chosen").transform;
			scene.Config.RootJoint = joint;
			scene.Start();
			// Body still has a Head child, so finding the chosen joint as rootOffset's parent
			// shows that the search was skipped.
			Assert.Same(joint, scene.Config.rootOffset.parent);
		}

		[Fact]
		public void RootJoint_NoneFoundWarnsAndPutsTheModelAtTheOrigin()
		{
			// The canvas line now names a joint that no object under Body has.
			var scene = new Scene(Scene.Sample.Replace(" Head\n", " Neck\n"));
			string log = Scene.Log(() => scene.Start());

			Assert.Contains("No valid joint found", log);
			Transform joint = scene.Config.RootJoint;
			Assert.Equal("OriginRootJoint", joint.name);
			Assert.Equal(0f, joint.position.magnitude);
			// Compared as formatted strings, so tiny float errors in eulerAngles round away.
			Assert.Equal(new Vector3(0f, 90f, 270f).ToString(), joint.eulerAngles.ToString());
			// Start still goes on to build the pieces.
			Assert.NotNull(scene.Piece("Face"));
		}

		[Fact]
		public void EmptyTextureList_StopsAfterTheNativeModelIsMade()
		{
			var scene = new Scene();
			scene.Config.TextureList.Clear();
			scene.Start();
			// The native model is made but no piece and no rootOffset are, so Start returned
			// before building pieces.
			Assert.NotNull(scene.Model.Backend.eModelNative);
			Assert.Equal(0, scene.Anchor.childCount);
			Assert.Null(scene.Config.rootOffset);
		}

		[Fact]
		public void MaterialManager_CachesEachVariantAndFoldsBlendForBaseAndMask()
		{
			var manager = new MaterialManager(new Scene().Config);
			var copy = manager;
			var texture = new Texture2D(1, 1);
			Material normal = manager.Get(texture, StencilMode.None, BlendMode.Normal);

			Assert.Same(normal, copy.Get(texture, StencilMode.None, BlendMode.Normal));
			Assert.NotSame(normal, manager.Get(texture, StencilMode.None, BlendMode.Add));
			Assert.NotSame(normal, manager.Get(new Texture2D(1, 1), StencilMode.None, BlendMode.Normal));
			// For Mask and Base the blend mode is folded away, so Add and None, or Normal and
			// None, share one material; for Model it is kept.
			Assert.Same(manager.Get(texture, StencilMode.Mask, BlendMode.None), manager.Get(texture, StencilMode.Mask, BlendMode.Add));
			Assert.Same(manager.Get(texture, StencilMode.Base, BlendMode.None), manager.Get(texture, StencilMode.Base, BlendMode.Normal));
			Assert.NotSame(manager.Get(texture, StencilMode.Model, BlendMode.Add), manager.Get(texture, StencilMode.Model, BlendMode.Normal));
			Assert.Equal(("ClippingBase", "ClippingMask", "ClippingModel"), (manager.Get(texture, StencilMode.Base, BlendMode.None).shader.name,
				manager.Get(texture, StencilMode.Mask, BlendMode.None).shader.name, manager.Get(texture, StencilMode.Model, BlendMode.None).shader.name));
		}

		static (int, int, int, int) Factors(Material m)
		{
			return (m.GetInt("_BlendSrcColor"), m.GetInt("_BlendDstColor"), m.GetInt("_BlendSrcAlpha"), m.GetInt("_BlendDstAlpha"));
		}

		[Fact]
		public void SetBlendMode_WritesEachModesFactors()
		{
			var m = new Material(Shader.Find("Model"));
			Assert.Equal((2, 10, 5, 10), Factors(m.SetBlendMode(BlendMode.Multiply)));
			Assert.Equal((1, 1, 0, 1), Factors(m.SetBlendMode(BlendMode.Add)));
			Assert.Equal((1, 6, 5, 10), Factors(m.SetBlendMode(BlendMode.Screen)));
			Assert.Equal((1, 10, 5, 10), Factors(m.SetBlendMode(BlendMode.Normal)));
			Assert.Equal((1, 10, 5, 10), Factors(m.SetBlendMode(BlendMode.None)));

			Material unknown = m;
			// unknown starts as m, so seeing null shows that the unknown mode returns null after
			// logging its number.
			Assert.Contains("Unknown blending mode (9)", Scene.Log(() => unknown = m.SetBlendMode((BlendMode)9)));
			Assert.Null(unknown);
		}
	}
}
