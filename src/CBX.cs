using System;

namespace BrisaTec.Ccg
{
	/// <summary>
	/// Configuration helpers shared by the settings classes.
	/// </summary>
	public static class CBX
	{
		public static class Config
		{
			/// <summary>
			/// Human-readable description of a setting field, read by whatever lists the settings.
			/// </summary>
			[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
			public class SettingDescriptionAttribute : Attribute
			{
				public string Description { get; private set; }

				public SettingDescriptionAttribute(string description)
				{
					Description = description;
				}
			}
		}
	}
}
