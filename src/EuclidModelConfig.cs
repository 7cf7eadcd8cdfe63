using System.Collections.Generic;
using UnityEngine;
using live2d.Euclid.SDKUnity.Native;

namespace live2d.Euclid
{
	/// <summary>
	/// Euclidモデルの描画に必要な各種データを管理するデータコンテナ
	/// </summary>
	[System.Serializable]
	public class EuclidModelConfig
	{
		/// <summary>
		/// ヘッドジョイントの回転指定
		/// </summary>
		public enum HeadJointAxisType
		{
			/// <summary>
			/// Each value selects a fixed base rotation in EuclidModelBackend.UpdateRootRotation,
			/// which is then combined with HeadRotation.
			/// </summary>
			X_up,
			Y_up,
			Z_up,
			X_down,
			Y_down,
			Z_down
		}

		/// <summary>
		/// 距離マッピングに関する設定
		/// </summary>
		[System.Serializable]
		public struct DistanceMap
		{
			/// <summary>
			/// マッピング方法
			/// </summary>
			public enum Method
			{
				/// <summary>
				/// Chosen through DistanceMapping, which defaults to Linear with bounds 0 and 1.
				/// Both bounds are limited to 0..1 in the inspector.
				/// </summary>
				Linear,
				Square
			}

			/// <summary>
			/// マッピング法
			/// </summary>
			public Method method;
			
			/// <summary>
			/// 距離の下限値
			/// </summary>
			[Range(0F, 1F)]
			public float lowerBound;

			/// <summary>
			/// 距離の上限値
			/// </summary>
			[Range(0F, 1F)]
			public float upperBound;
		}
		
		/// <summary>
		/// Euclidファイルの参照
		/// </summary>
		[HideInInspector]
		public TextAsset EuclidFile;

		/// <summary>
		/// Set by EuclidBody.GetInstance and shared by every backend built from this config.
		/// Disposing it clears rootOffset, so setup runs again.
		/// </summary>
		internal EuclidBody euclidBody;

		/// <summary>
		/// rootOffsetに対するRoot Rotation
		/// </summary>
		internal Quaternion rootRotation = Quaternion.identity;

		/// <summary>
		/// Live2D Offset
		/// </summary>
		internal Transform rootOffset;

		/// <summary>
		/// 対応する頭部モデル
		/// </summary>
		[Header("Base Settings")]
		public Transform BodyModel;

		/// <summary>
		/// 取り付け先のジョイントの親
		/// </summary>
		public Transform RootJoint;

		/// <summary>
		/// 頭部のZUpZero姿勢時の軸の向き
		/// </summary>
		public HeadJointAxisType HeadJointAxis;

		/// <summary>
		/// 頭部の回転調整角
		/// </summary>
		[Range(-180, 180)] public float HeadRotation;

		/// <summary>
		/// モデル用のシェーダーファイル
		/// </summary>
		[System.NonSerialized]
		[HideInInspector]
		public Shader ModelShader;

		/// <summary>
		/// Clipping時のbase用シェーダーファイル
		/// </summary>
		[System.NonSerialized]
		[HideInInspector]
		public Shader ClippingBaseShader;

		/// <summary>
		/// Clipping時のmodel用シェーダーファイル
		/// </summary>
		[System.NonSerialized]
		[HideInInspector]
		public Shader ClippingModelShader;

		/// <summary>
		/// Clipping時のmask用シェーダーファイル
		/// </summary>
		[System.NonSerialized]
		[HideInInspector]
		public Shader ClippingMaskShader;
		
		/// <summary>
		/// 中心点を保持
		/// </summary>
		internal Vector3 CenterPosition;

		/// <summary>
		/// スレッド使用設定
		/// </summary>
		[Header("Graphical Settings")]
		[Header("Others")]
		public bool UseThread = false;

		/// <summary>
		/// Model Texture Setting
		/// </summary>
		[Header("Attached Textures")]
		public List<Texture2D> TextureList = new List<Texture2D>();

		/// <summary>
		/// Euclidのパラメータに対する、モデル側X軸のパラメータ
		/// </summary>
		internal string ID_PARAM_ANGLE_X = ParameterId.ParamJointX.getString();

		/// <summary>
		/// Euclidのパラメータに対する、モデル側Y軸のパラメータ
		/// </summary>
		internal string ID_PARAM_ANGLE_Y = ParameterId.ParamJointY.getString();

		/// <summary>
		/// InitCommonData sets this to the canvas scale divided by the shorter canvas side. It
		/// stays 1 until then.
		/// </summary>
		internal float EuclidMeshScale = 1f;

		/// <summary>
		/// 距離マッピングに関する設定
		/// </summary>
		public DistanceMap DistanceMapping = new DistanceMap { method = DistanceMap.Method.Linear, lowerBound = 0f, upperBound = 1f };
	}
}
