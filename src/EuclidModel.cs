using UnityEngine;

namespace live2d.Euclid
{
	/// <summary>
	/// モデルを配置し、毎フレーム描画するコンポーネント
	/// </summary>
	/// <remarks>
	/// The engine calls Start, Update, LateUpdate and OnDestroy. The assets in Config stay the
	/// caller's.
	/// </remarks>
	public class EuclidModel : MonoBehaviour
	{
		public EuclidModelConfig Config;
		public Transform CameraTransform;
		public bool IsRight;

		public EuclidModelBackend Backend { get; private set; }

		private EuclidCameraBackend cameraBackend;

		public void Start()
		{
			cameraBackend = new EuclidCameraBackend(IsRight);
			Backend = new EuclidModelBackend(Config, transform);
			cameraBackend.registerEuclidModel(Backend);
			cameraBackend.InitializeModel(CameraTransform);
		}

		public void Update()
		{
			cameraBackend.UpdateEuclidModelParameter(CameraTransform.position);
		}

		public void LateUpdate()
		{
			cameraBackend.LateUpdateEuclidModelParameter(CameraTransform.position);
		}

		public void OnDestroy()
		{
			cameraBackend.Destroy();
		}
	}
}
