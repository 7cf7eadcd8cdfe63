/*
 * Immutable snapshot of one model parameter's name, default, minimum and maximum, filled by
 * EuclidBody.GetParametersInfo from the native body.
 */
namespace live2d.Euclid
{
	/// <summary>
	/// モデルが持つパラメータの情報
	/// </summary>
	public struct ParameterInfo
	{
		public readonly string Name;
		public readonly float DefaultValue;
		public readonly float MinimumValue;
		public readonly float MaximumValue;

		internal ParameterInfo(string name, float defaultValue, float minimumValue, float maximumValue)
		{
			Name = name;
			DefaultValue = defaultValue;
			MinimumValue = minimumValue;
			MaximumValue = maximumValue;
		}
	}
}
