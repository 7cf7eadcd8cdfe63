/*
 * Wraps a parameter ID string, with shared instances for an invalid marker and for the two
 * joint-angle parameters that EuclidModelBackend writes each frame; ordering compares the wrapped
 * strings.
 */
using System;
using System.Text.RegularExpressions;

namespace live2d.Euclid
{
	/// <summary>
	/// Euclidが利用するパラメータのIDデータ
	/// </summary>
	internal class ParameterId : IComparable
	{
		private static readonly Regex constraints = new Regex("[/:|?\"<>*\\\\]");
		public static readonly ParameterId Invalid = new ParameterId("<PM_INVALID>", true);
		public static readonly ParameterId ParamJointX = new ParameterId("PARAM_JOINT_X");
		public static readonly ParameterId ParamJointY = new ParameterId("PARAM_JOINT_Y");
		private string m_idName;

		private ParameterId(string idName, bool enableSystemChar)
		{
			m_idName = idName;
		}

		public ParameterId(string idName)
			: this(idName, false)
		{
		}

		/// <summary>
		/// True when the string contains any character from the constraints class.
		/// </summary>
		public static bool hasConstraintChar(string str)
		{
			return constraints.IsMatch(str);
		}

		public string getString()
		{
			return m_idName;
		}

		public int CompareTo(object obj)
		{

			// A null or non-ParameterId argument throws ArgumentException rather than sorting
			// first.
			ParameterId paramId = obj as ParameterId;
			if (paramId == null)
			{
				throw new ArgumentException("Object is not a ParameterId");
			}
			return m_idName.CompareTo(paramId.m_idName);
		}
	};
}
