using System.Resources;

namespace BelneVel.CollisionDetection
{
	public enum ResourceKey
	{
		CollisionDetection, SpsSwitch, ManualSwitch, MonOn, MonOff,
		MotionPointer, MomentOfATorque, MomentOfAnImpact, StatusIndication
	}

	/// <summary>
	/// The plug-in's texts in the current UI culture (Strings.restext, German in Strings.de.restext).
	/// </summary>
	public static class Resource
	{
		private static readonly ResourceManager strings = new ResourceManager("BelneVel.CollisionDetection.Strings", typeof(Resource).Assembly);

		public static string GetString(ResourceKey key)
		{
			return GetString(key.ToString());
		}

		internal static string GetString(string name)
		{
			return strings.GetString(name);
		}
	}
}
