using System.Collections.Generic;
using UnityEngine;

namespace live2d.Euclid
{
	/// <summary>
	/// Euclid モデルの描画を行うためのバックエンドをラップする型
	/// </summary>
	public class EuclidCameraBackend
	{
		/// <summary>
		/// Chosen once per camera and passed to every model's Initialize as the eye side.
		/// </summary>
		private readonly bool IsRight;
		private List<EuclidModelBackend> models = new List<EuclidModelBackend>();

		public EuclidCameraBackend(bool IsRight)
		{
			this.IsRight = IsRight;
		}

		/// <summary>
		/// Null backends are dropped here, so the list never holds null.
		/// </summary>
		public void registerEuclidModel(EuclidModelBackend modelBackend)
		{
			if (modelBackend == null)
			{
				return;
			}
			models.Add(modelBackend);
		}

		public void InitializeModel(Transform cameraXfrm, EuclidModelBackend modelBackend)
		{
			modelBackend.Initialize(cameraXfrm, IsRight);
		}

		public void InitializeModel(Transform cameraXfrm)
		{
			for (int i = 0, imax = models.Count; i < imax; ++i)
			{
				InitializeModel(cameraXfrm, models[i]);
			}
		}

		public void UpdateEuclidModelParameter(Vector3 cameraPos)
		{
		}

		public void LateUpdateEuclidModelParameter(Vector3 cameraPos)
		{
			// Reused by every model; SetLookRotation overwrites it each iteration.
			Quaternion lookRot = default(Quaternion);
			for (int i = 0, imax = models.Count; i < imax; ++i)
			{
				EuclidModelBackend m = models[i];
				// Rebuilds rootRotation from HeadJointAxis and HeadRotation before the conversion
				// reads it, so edits apply in the same frame.
				m.UpdateRootRotation();
				lookRot.SetLookRotation(cameraPos - m.transform.position);
				Vector3 euler = UpdateLive2DParameter(cameraPos, m.configure);
				Vector3 eulerAngles = lookRot.eulerAngles;
				// The anchor faces the camera for pitch and yaw but takes its roll from the
				// converted head angles.
				eulerAngles.z = euler.z;
				m.transform.eulerAngles = m.AdjustEulerAngle(eulerAngles);
				m.Rendering(euler.x, euler.y);
			}
		}

		public void Close()
		{
			models.ForEach(m => m.Close());
		}

		public void Destroy()
		{
			models.ForEach(m => m.Destroy());
			models.Clear();
		}

		/// <summary>
		/// カメラ視点に合わせたパラメータ更新
		/// </summary>
		/// <remarks>
		/// Euclidの挙動への追従
		/// Euclidの挙動変更の際には、ここを修正する
		/// </remarks>
		private Vector3 UpdateLive2DParameter(Vector3 cameraPos, EuclidModelConfig configure)
		{
			var RootJoint = configure.RootJoint;
			var rootRotation = configure.rootRotation;

			// axis-translation matrix
			var axis_trans = Matrix4x4.TRS(Vector3.zero, rootRotation, Vector3.one);

			// rotation/scaling only matrix
			var m = RootJoint.localToWorldMatrix;
			// Each axis's scale sits in its column. Only the upper 3x3 block reaches the angle
			// extraction, so the translation column does not change the result.
			m.SetColumn(0, m.GetColumn(0) / RootJoint.lossyScale.x);
			m.SetColumn(1, m.GetColumn(1) / RootJoint.lossyScale.y);
			m.SetColumn(2, m.GetColumn(2) / RootJoint.lossyScale.z);

			// The camera centre and the target are both the joint position, so the view runs from
			// the camera to the joint.
			return ParameterConversion.ConvertLive2dParameterLh(
				/* live2d to joint matrix */
				axis_trans,
				/* camera position */
				cameraPos,
				/* camera center position */
				RootJoint.position,
				/* target position */
				RootJoint.position,
				/* upwards vector */
				Vector3.up,
				/* localToWorldMatrix (pure rotation and scale only) */
				m
			);
		}
	}
}
