namespace Sydavan.Client
{
	/// <summary>
	/// SydavanRemotable attribute is applied to an assembly to opt in remote
	/// processing of Intrinsic methods.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = false)]
	internal class SydavanRemotableAttribute: System.Attribute
	{
		/// <summary>
		/// Has no settings; only the attribute's presence on an assembly counts.
		/// </summary>
		public SydavanRemotableAttribute()
		{
		}
	}
}
