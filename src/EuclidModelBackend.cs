/*
 * Drives one Euclid model. A hidden anchor object is parented under the given transform.
 * Initialize fetches the config's shared body and builds a native model on it. The first time for
 * that config, it also locates the root joint, builds the root offset and fills derived values,
 * then readies the native context for a camera. Each frame UpdateRootRotation refreshes the root
 * rotation, and Rendering moves the anchor to the root offset, feeds the two angle parameters,
 * then updates and draws. Root data lives on the shared EuclidModelConfig, so backends on one
 * config reuse it; Close releases the native model and Destroy also removes the anchor.
 */
using live2d.Euclid.SDKUnity.Native;
using UnityEngine;

namespace live2d.Euclid
{
	/// <summary>
	/// Euclidモデルの描画を行う
	/// </summary>
	public class EuclidModelBackend
	{
		/// <summary>
		/// Leaves out the hide-in-hierarchy bit that HideAndDontSave carries, so the anchor shows
		/// in the hierarchy, though not editable or saved, while a native model exists.
		/// </summary>
		const HideFlags showAnchorFlags = HideFlags.DontSave
		    | HideFlags.NotEditable
		    | HideFlags.DontSaveInEditor;

		readonly GameObject anchor = new GameObject("Euclid Model Backend");
		internal Transform transform { get { return anchor.transform; } }
		internal readonly EuclidModelConfig configure;
		/// <summary>
		/// Null until CreateModel runs and again after Close; every member that forwards to it
		/// needs it set.
		/// </summary>
		internal EuclidModelNative eModelNative;

		public EuclidModelBackend(EuclidModelConfig configure, Transform transform)
		{
			this.configure = configure;
			anchor.hideFlags = HideFlags.HideAndDontSave;
			anchor.transform.parent = transform;
		}

		public void Initialize(Transform cameraXfrm, bool isRight)
		{
			EuclidBody body = EuclidBody.GetInstance(configure);

			if (body == null)
			{
				Debug.LogError("[Live2D Euclid] Failed to load model.");
				return;
			}

			CreateModel(body);
			// With no textures the native model is built but InitCommonData and InitContext are
			// skipped, so root joint, root offset and the angle parameter IDs stay as they were.
			if (configure.TextureList.Count == 0)
			{
				// テクスチャが未設定のまま初期化
				return;
			}
			InitCommonData(body);

			eModelNative.InitContext(transform, cameraXfrm, isRight);
		}

		public void Close()
		{
			if (eModelNative != null)
			{
				eModelNative.Dispose();
				eModelNative = null;
				// Hides the anchor again, undoing the flags CreateModel set.
				anchor.hideFlags = HideFlags.HideAndDontSave;
			}
		}

		public void Destroy()
		{
			Close();
			if (anchor != null)
			{
				UnityEngine.Object.Destroy(anchor);
			}
		}

		public void Rendering(float angleX, float angleY)
		{
			// Reads rootOffset every frame, so InitCommonData must have run for this config; the
			// anchor follows the joint-attached offset.
			transform.position = configure.rootOffset.position;
			eModelNative.SetParameterValue(configure.ID_PARAM_ANGLE_X, angleX);
			eModelNative.SetParameterValue(configure.ID_PARAM_ANGLE_Y, angleY);
			// Both angles are set before Update so this frame's update and draw use them.
			eModelNative.Update();
			eModelNative.Draw();
		}

		private void CreateModel(EuclidBody body)
		{
			eModelNative = new EuclidModelNative(configure);
			eModelNative.SetBody(body);
			anchor.hideFlags = showAnchorFlags;
		}

		private void InitCommonData(EuclidBody body)
		{
			// rootOffsetが構築済みなら以下の初期化処理を行ったとみなす
			if (configure.rootOffset != null) { return; }

			// Joint
			SetupRootJoint(body.GetRootJointName());

			// rootOffset
			SetupRootOffset(body);

			// rootRotation
			UpdateRootRotation();

			// 各種パラメータ
			float width = Mathf.Min(body.GetCanvasWidth(), body.GetCanvasHeight());
			// Mesh scale per canvas unit on the shorter side; e.g. a scale of 2 on a 1024 by 2048
			// canvas gives 2 / 1024.
			configure.EuclidMeshScale = body.GetScale() / width;
			configure.ID_PARAM_ANGLE_X = ParameterId.ParamJointX.getString();
			configure.ID_PARAM_ANGLE_Y = ParameterId.ParamJointY.getString();
		}

		private void SetupRootJoint(string jointName)
		{
			// An already assigned RootJoint is kept; otherwise the body model hierarchy is
			// searched by the name the body reports, and only a failed search falls back to a new
			// unparented joint at the anchor's position.
			if (configure.RootJoint == null && !SearchRootJoint(configure.BodyModel, jointName))
			{
				Debug.LogWarning("[Live2D Euclid] No valid joint found, try to put at origin.", transform.parent.gameObject);
				CreateRootJointAtOrigin();
			}
		}

		private void CreateRootJointAtOrigin()
		{
			GameObject ojc = new GameObject("OriginRootJoint");
			ojc.transform.rotation = Quaternion.Euler(0, 90, 270);
			ojc.transform.position = transform.position;
			configure.RootJoint = ojc.transform;
		}

		/// <summary>
		/// Depth-first with the parent checked before its children, so the first match in that
		/// order wins and is stored in configure.RootJoint as soon as it is found.
		/// </summary>
		private bool SearchRootJoint(Transform parent, string name)
		{
			if (parent == null) { return false; }
			if (parent.name == name)
			{
				configure.RootJoint = parent;
				return true;
			}

			for (int i = 0; i < parent.childCount; ++i)
			{
				if (SearchRootJoint(parent.GetChild(i), name)) { return true; }
			}

			return false;
		}

		private void SetupRootOffset(EuclidBody body)
		{
			// rootOffset
			GameObject rof = new GameObject("RootOffset");
			rof.hideFlags = HideFlags.HideAndDontSave;
			configure.rootOffset = rof.transform;
			// worldPositionStays false puts the offset at the joint's local origin with the
			// joint's rotation, before the shift below.
			configure.rootOffset.SetParent(configure.RootJoint, false);
			// The canvas offset is scaled per axis by the anchor's world scale and added in world
			// space; e.g. offset (0, 1, 0) with scale (2, 2, 2) moves it up 2 units.
			configure.rootOffset.position += Vector3.Scale(body.GetCanvasOffset(), transform.lossyScale);

			configure.CenterPosition = new Vector3(body.GetCanvasWidth() / 2, body.GetCanvasHeight() / 2u, 0);
		}

		/// <summary>
		/// ヘッダ軸方向指定と回転角によるヘッダ軸回転を合わせた回転情報を生成する
		/// </summary>
		public void UpdateRootRotation()
		{
			// Called each late update by the camera backend, so HeadJointAxis and HeadRotation
			// changes apply on the next frame; e.g. Y_down with HeadRotation 30 gives Euler(0, 30,
			// 0).
			switch (configure.HeadJointAxis)
			{
			case EuclidModelConfig.HeadJointAxisType.X_up:
				configure.rootRotation = Quaternion.Euler(configure.HeadRotation - 90, 0, -90);
				break;
			case EuclidModelConfig.HeadJointAxisType.Y_up:
				configure.rootRotation = Quaternion.Euler(0, -configure.HeadRotation, 180);
				break;
			case EuclidModelConfig.HeadJointAxisType.Z_up:
				configure.rootRotation = Quaternion.Euler(90, -180, 0) * Quaternion.Euler(0, configure.HeadRotation - 180, 0);
				break;

			case EuclidModelConfig.HeadJointAxisType.X_down:
				configure.rootRotation = Quaternion.Euler(90 - configure.HeadRotation, 0, 90);
				break;
			case EuclidModelConfig.HeadJointAxisType.Y_down:
				configure.rootRotation = Quaternion.Euler(0, configure.HeadRotation, 0);
				break;
			case EuclidModelConfig.HeadJointAxisType.Z_down:
				configure.rootRotation = Quaternion.Euler(-90, 180, 0) * Quaternion.Euler(0, configure.HeadRotation, 0);
				break;
			default:
				configure.rootRotation = default(Quaternion);
				break;
			}
		}

		internal Vector3 AdjustEulerAngle(Vector3 value)
		{
			return eModelNative.AdjustEulerAngle(value);
		}
		
		/// <summary>
		/// モデルが持つパラメータの情報を取得する
		/// </summary>
		public ParameterInfo[] getParametersInfo()
		{
			return eModelNative.GetParametersInfo();
		}

		/// <summary>
		/// パラメータ値の取得
		/// </summary>
		/// <param name="parameterName">パラメータ名文字列</param>
		public float getParameterValue(string parameterName)
		{
			return eModelNative.GetParameterValue(parameterName);
		}

		private float getParameterValue(ParameterId parameterId)
		{
			return eModelNative.GetParameterValue(parameterId.getString());
		}

		/// <summary>
		/// パラメータ値の設定
		/// </summary>
		/// <param name="parameterName">パラメータ名文字列</param>
		public void setParameterValue(string parameterName, float value)
		{
			eModelNative.SetParameterValue(parameterName, value);
		}
		
		/// <summary>
		/// モデルが持つパラメータの一覧を取得する
		/// </summary>
		/// <param name="config">モデルコンフィグ</param>
		public static ParameterInfo[] GetParametersInfo(EuclidModelConfig config)
		{
			// GetInstance creates and caches a body on the config when none exists, so this loads
			// the Euclid file even with no initialized backend.
			return EuclidBody.GetInstance(config).GetParametersInfo();
		}
	}
}
