/*
 * Turns a camera position and the attached joint's transform into Live2D angle parameters. Both
 * entry points share one core that builds a look-at view matrix, chains it with the joint's world
 * matrix and the model-to-joint matrix, and reads Euler angles back from the product. The
 * left-handed entry mirrors the model's Y axis first and negates the first two results.
 */
using System;
using UnityEngine;

namespace live2d.Euclid
{
	internal class ParameterConversion
	{
		public static Vector3 ConvertLive2dParameterLh(Matrix4x4 live2dToJointMatrix, Vector3 cameraPos, Vector3 cameraCenter, Vector3 targetPos, Vector3 upVector, Matrix4x4 localToWorldMatrix)
		{
			Matrix4x4 mPZ = Matrix4x4.identity;
			// Mirrors model Y for the left-handed chain; π is then passed as the fixed angle used
			// when the pitch reaches the singular band.
			mPZ[1, 1] *= -1;

			var result = ConvertLive2dParameterCore(live2dToJointMatrix * mPZ, cameraPos, cameraCenter, targetPos, upVector, localToWorldMatrix, (float)Math.PI);

			return new Vector3(-result.x, -result.y, result.z);
		}

		public static Vector3 ConvertLive2dParameterRh(Matrix4x4 live2dToJointMatrix, Vector3 cameraPos, Vector3 cameraCenter, Vector3 targetPos, Vector3 upVector, Matrix4x4 localToWorldMatrix)
		{
			return ConvertLive2dParameterCore(live2dToJointMatrix, cameraPos, cameraCenter, targetPos, upVector, localToWorldMatrix, 0);
		}

		static void rotateX(ref Matrix4x4 mat, float thetaX)
		{
		}
		static void rotateY(ref Matrix4x4 mat, float thetaY)
		{
		}
		static void rotateZ(ref Matrix4x4 mat, float thetaZ)
		{
		}

		/// <summary>
		/// 弧度法を角度法に変更して格納する
		/// </summary>
		static Vector3 rotateToParameter(float x, float y, float z)
		{
			// (x, y, z) in radians becomes (-y, x, z) in degrees; e.g. x = π/6 and y = 0 give (0,
			// 30, z in degrees).
			return  (new Vector3(-y, x, z)) * Mathf.Rad2Deg;
		}

		private static Vector3 ConvertLive2dParameterCore(Matrix4x4 live2dToJointMatrix, Vector3 cameraPos, Vector3 cameraCenter, Vector3 targetPos, Vector3 upVector, Matrix4x4 localToWorldMatrix, float singularityRot)
		{
			// 注視点の方向
			var cameraDir = (targetPos - cameraPos).normalized;
			var cameraRight = Vector3.Cross(cameraDir, upVector).normalized;
			var cameraUp = Vector3.Cross(cameraRight, cameraDir);

			// Rows are the camera's right, up and back axes and the last column holds the negated
			// projections of the camera position, so it maps world points into view space.
			Matrix4x4 cameraMtx = default(Matrix4x4);
			cameraMtx.SetRow(0, cameraRight);
			cameraMtx.SetRow(1, cameraUp);
			cameraMtx.SetRow(2, -cameraDir);
			cameraMtx[0, 3] = Vector3.Dot(cameraRight, -cameraPos);
			cameraMtx[1, 3] = Vector3.Dot(cameraUp, -cameraPos);
			cameraMtx[2, 3] = Vector3.Dot(-cameraDir, -cameraPos);
			cameraMtx[3, 3] = 1;

			// モデル座標 --live2dToJointRotation--> ジョイント座標 --localToWorldMatrix--> ワールド座標 --cameraMtx--> カメラ座標

			// Live2D座標系からアタッチしたジョイントのローカル座標系への回転
			// 同じく、アタッチしたジョイントのローカル座標系からワールド座標系への回転
			// ついでにワールド座標系からカメラ座標系への座標変換
			// 重なっているのでちょうどモデル座標からカメラ座標に変換される

			Matrix4x4 m = cameraMtx * localToWorldMatrix * live2dToJointMatrix;

			// 頭の傾きをパラメータに戻す

			float EPS2 = 1.0f;
			float PI = 3.14159265358979f;

			// a is sin 89°, about 0.99985; once m[2,1] passes ±a the pitch is within 1° of ±90°,
			// so the second argument is fixed to ±singularityRot and roll comes from the top-left
			// 2x2 block.
			float a = Mathf.Sin((90.0f - EPS2) * (PI / 180.0f));
			float b = -Mathf.Sin((90.0f - EPS2) * (PI / 180.0f));

			if (m[2, 1] > a)
			{
				return rotateToParameter(PI / 2f, singularityRot, Mathf.Atan2(m[1, 0], m[0, 0]));
			}
			else if (m[2, 1] < b)
			{
				return rotateToParameter(-PI / 2f, -singularityRot, Mathf.Atan2(m[1, 0], m[0, 0]));
			}
			else
			{
				return rotateToParameter(
					(float)Mathf.Asin(m[2, 1]),
					Mathf.Atan2(-m[2, 0], m[2, 2]),
					Mathf.Atan2(-m[0, 1], m[1, 1])
				);
			}
		}
	}
}
