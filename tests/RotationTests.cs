/*
 * Checks the angles ParameterConversion gives, left- and right-handed, for a joint rotation and a
 * camera position. It also checks the rootRotation that EuclidModelBackend.UpdateRootRotation
 * writes into the config for each HeadJointAxis. Convert builds the matrix that both conversions
 * take, and AssertAngles compares their results with wraparound.
 */
using System;
using UnityEngine;
using Xunit;
using HeadJointAxisType = live2d.Euclid.EuclidModelConfig.HeadJointAxisType;

namespace live2d.Euclid.Tests
{
	/// <summary>ParameterConversion and the root rotation that feeds it.</summary>
	public class RotationTests
	{
		static Vector3 Convert(bool leftHanded, Quaternion live2dToJoint, Vector3 camera)
		{
			// Zero translation and unit scale, so the matrix carries only the rotation.
			Matrix4x4 axis = Matrix4x4.TRS(Vector3.zero, live2dToJoint, Vector3.one);
			return leftHanded
				? ParameterConversion.ConvertLive2dParameterLh(axis, camera, Vector3.zero, Vector3.zero, Vector3.up, Matrix4x4.identity)
				: ParameterConversion.ConvertLive2dParameterRh(axis, camera, Vector3.zero, Vector3.zero, Vector3.up, Matrix4x4.identity);
		}

		/// <summary>Compares angles in degrees, modulo 360 (so -180 is 180).</summary>
		static void AssertAngles(float x, float y, float z, Vector3 actual)
		{
			foreach ((float expected, float angle) in new[] { (x, actual.x), (y, actual.y), (z, actual.z) })
			{
				// C#'s % keeps the dividend's sign, so adding 540 makes the value positive; the
				// second % and the shift by 180 put the difference in [-180, 180). Example: actual
				// -180, expected 180 gives -360 % 360 = 0, then 540 % 360 - 180 = 0.
				Assert.Equal(0.0, ((angle - expected) % 360.0 + 540.0) % 360.0 - 180.0, 2);
			}
		}

		[Fact]
		public void Conversion_GeneralCase_LeftHandedMirrorsTheRightHanded()
		{
			AssertAngles(0f, 0f, 0f, Convert(false, Quaternion.identity, new Vector3(0f, 0f, 1f)));
			AssertAngles(45f, 0f, 0f, Convert(false, Quaternion.identity, new Vector3(1f, 0f, 1f)));
			// Seen left-handed, the same camera gives X negated and Z at 180.
			AssertAngles(-45f, 0f, 180f, Convert(true, Quaternion.identity, new Vector3(1f, 0f, 1f)));
			// Tilted, then rolled, by 30 degrees and seen from the front.
			AssertAngles(0f, 30f, 0f, Convert(false, Quaternion.Euler(30f, 0f, 0f), new Vector3(0f, 0f, 1f)));
			AssertAngles(0f, 0f, 30f, Convert(false, Quaternion.Euler(0f, 0f, 30f), new Vector3(0f, 0f, 1f)));
		}

		[Fact]
		public void Conversion_AtThePolesPinsYAndPutsTheTurnIntoZ()
		{
			// The model's Y axis points at the camera (north pole) or away from it (south pole).
			Quaternion turn = Quaternion.Euler(0f, 30f, 0f);
			// The pole pins Y at 90 or -90, and the 30-degree turn shows up in Z with the pole's
			// sign.
			AssertAngles(0f, 90f, 30f, Convert(false, Quaternion.Euler(90f, 0f, 0f) * turn, new Vector3(0f, 0f, 1f)));
			AssertAngles(0f, -90f, -30f, Convert(false, Quaternion.Euler(-90f, 0f, 0f) * turn, new Vector3(0f, 0f, 1f)));
			// Left-handed, X comes out as -180, which AssertAngles treats as 180.
			AssertAngles(-180f, 90f, 30f, Convert(true, Quaternion.Euler(90f, 0f, 0f) * turn, new Vector3(0f, 0f, 1f)));
		}

		[Theory]
		[InlineData(HeadJointAxisType.X_up, -60f, 0f, -90f, 0f)]
		[InlineData(HeadJointAxisType.Y_up, 0f, -30f, 180f, 0f)]
		[InlineData(HeadJointAxisType.Z_up, 90f, -180f, 0f, -150f)]
		[InlineData(HeadJointAxisType.X_down, 60f, 0f, 90f, 0f)]
		[InlineData(HeadJointAxisType.Y_down, 0f, 30f, 0f, 0f)]
		[InlineData(HeadJointAxisType.Z_down, -90f, 180f, 0f, 30f)]
		public void UpdateRootRotation_TurnsEachAxisByHeadRotation(HeadJointAxisType axis, float x, float y, float z, float thenY)
		{
			var config = new EuclidModelConfig { HeadJointAxis = axis, HeadRotation = 30f };
			new EuclidModelBackend(config, null).UpdateRootRotation();

			Quaternion expected = Quaternion.Euler(x, y, z) * Quaternion.Euler(0f, thenY, 0f), q = config.rootRotation;
			// q and -q are the same rotation, so the absolute dot product is 1 for a match
			// whichever sign UpdateRootRotation produces.
			Assert.Equal(1f, Math.Abs(q.x * expected.x + q.y * expected.y + q.z * expected.z + q.w * expected.w), 4);
		}

		[Fact]
		public void UpdateRootRotation_AnAxisOutsideTheEnumGivesAllZero()
		{
			var config = new EuclidModelConfig { HeadJointAxis = (HeadJointAxisType)6 };
			new EuclidModelBackend(config, null).UpdateRootRotation();
			// default(Quaternion) is all zero, not the identity, so this shows that no rotation
			// was written.
			Assert.Equal(default(Quaternion), config.rootRotation);
		}
	}
}
