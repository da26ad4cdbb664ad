using System;

namespace PerfMonitor.Services
{
	/// <summary>
	/// Applies a service name attribute to a service type
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	public sealed class PerfMonServiceAttribute : Attribute, IAttribute
	{
        private readonly string name;

		public PerfMonServiceAttribute(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}
	}
}
