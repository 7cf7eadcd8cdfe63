using live2d.Euclid.SDKUnity.Native;
using UnityEngine;
using Xunit;

namespace live2d.Euclid.Tests
{
	/// <summary>What each frame does to a piece: its depth, its state and its masks; and its texture name.</summary>
	public class PieceTests
	{
		/// <summary>The piece's depth offset in scene units (the canvas centre has z 0).</summary>
		static float Depth(Scene scene, string piece)
		{
			GameObject p = scene.Piece(piece);
			return Scene.FirstVertex(p).z * p.transform.localScale.z;
		}

		[Fact]
		public void DepthMapping_LinearSquareNegativeAndZero()
		{
			var scene = new Scene(Scene.File(Scene.Artmesh("Near", "1 1 0.5"), Scene.Artmesh("Far", "1 1 -0.5"), Scene.Artmesh("Flat", "1 1 0")));
			scene.Config.DistanceMapping = new EuclidModelConfig.DistanceMap { method = EuclidModelConfig.DistanceMap.Method.Linear, lowerBound = 0.2f, upperBound = 0.6f };
			scene.Start();
			scene.Frame();
			Assert.Equal(0.4f, Depth(scene, "Near"), 4);
			Assert.Equal(-0.4f, Depth(scene, "Far"), 4);
			Assert.Equal(0f, Depth(scene, "Flat"), 4);

			scene.Config.DistanceMapping.method = EuclidModelConfig.DistanceMap.Method.Square;
			scene.Frame();
			Assert.Equal(0.3f, Depth(scene, "Near"), 4);
		}

		/// <summary>
		/// Face is drawn; Ghost has opacity 0 and Hidden need-to-draw 0. Mouth is masked by Ghost and
		/// Hidden (overlapping) and Face (not overlapping); Nose only by Hidden. Shadow is like Ghost but masks nothing.
		/// </summary>
		static string MaskedFile(string ghost)
		{
			return Scene.File(
				Scene.Artmesh("Face", "1 1 0"), Scene.Artmesh("Ghost", ghost), Scene.Artmesh("Hidden", "0 1 0.5"),
				Scene.Artmesh("Mouth", "1 1 0", "Ghost 1", "Hidden 1", "Face 0"), Scene.Artmesh("Nose", "1 1 0", "Hidden 1"),
				Scene.Artmesh("Shadow", "1 0 0.5"));
		}

		static Scene MaskedScene()
		{
			var scene = new Scene(MaskedFile("1 0 0.5"));
			scene.Start();
			scene.Frame();
			return scene;
		}

		static bool On(Scene scene, string piece) { return Scene.Renderer(scene.Piece(piece)).enabled; }

		[Fact]
		public void States_EnabledUpdateOnlyAndDiscard()
		{
			Scene scene = MaskedScene();
			Assert.True(On(scene, "Face"));
			// Ghost is not drawn but, as a mask of a drawn piece, still follows its depth; Shadow and Hidden do not.
			Assert.False(On(scene, "Ghost") || On(scene, "Shadow"));
			Assert.NotEqual(0f, Depth(scene, "Ghost"));
			Assert.Equal(0f, Depth(scene, "Shadow"));
			Assert.False(On(scene, "Hidden"));
			Assert.Equal(0f, Depth(scene, "Hidden"));
		}

		[Fact]
		public void Masks_SwitchedByOverlapAndByTheMasksState()
		{
			Scene scene = MaskedScene();
			Assert.True(On(scene, "Mouth") && On(scene, "BaseMask:Mouth"));
			Assert.True(On(scene, "Mask:Ghost of Mouth"));
			Assert.False(On(scene, "Mask:Hidden of Mouth"));
			Assert.False(On(scene, "Mask:Face of Mouth"));
			// No mask of Nose is left, so Nose and its base mask are not drawn.
			Assert.False(On(scene, "Nose") || On(scene, "BaseMask:Nose") || On(scene, "Mask:Hidden of Nose"));

			// The model stops drawing Ghost: it is discarded, and Mouth, left with no mask, is not drawn.
			byte[] file = System.Text.Encoding.UTF8.GetBytes(MaskedFile("0 0 0.5"));
			NativeInterface.ecdSetBody(scene.Model.Backend.eModelNative.InternalModelId, NativeInterface.ecdCreateBody(file, file.Length));
			scene.Frame();
			Assert.False(On(scene, "Mouth") || On(scene, "Mask:Ghost of Mouth"));
		}

		[Fact]
		public void TextureFileName_DropsALowerCasePngAfterAName()
		{
			string[] names = { "face.png", "FACE.PNG", ".png", "face.png.bak" };
			string file = "";
			for (int i = 0; i < names.Length; i++) { file += "texture 0000000" + i + "-0000-0000-0000-000000000001 " + names[i] + "\n"; }
			var config = new Scene(file).Config;
			var native = new EuclidModelNative(config);
			native.SetBody(EuclidBody.GetInstance(config));

			Assert.Equal("face", native.GetArtmeshTextureFileName("00000000-0000-0000-0000-000000000001"));
			Assert.Equal("FACE.PNG", native.GetArtmeshTextureFileName("00000001-0000-0000-0000-000000000001"));
			Assert.Equal(".png", native.GetArtmeshTextureFileName("00000002-0000-0000-0000-000000000001"));
			Assert.Equal("face.png.bak", native.GetArtmeshTextureFileName("00000003-0000-0000-0000-000000000001"));
			native.Dispose();
		}
	}
}
