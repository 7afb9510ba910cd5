using System;
using System.Runtime.InteropServices;

namespace RGiesecke.DllExport
{
	[AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
	internal class DllExportAttribute : Attribute
	{
		/// <summary>
		/// ExportName stays null here, so the method is exported under its own name.
		/// </summary>
		public DllExportAttribute()
		{
		}

		/// <summary>
		/// A name alone exports with the StdCall calling convention.
		/// </summary>
		public DllExportAttribute(string exportName)
			: this(exportName, CallingConvention.StdCall)
		{
		}

		public DllExportAttribute(string exportName, CallingConvention callingConvention)
		{
			this.ExportName = exportName;
			this.CallingConvention = callingConvention;
		}

		/// <summary>
		/// Symbol name the function is exported as.
		/// If a null or empty string is passed to the constructor the method will be 
		/// exported with its original name.
		/// </summary>
		public string ExportName { get; set; }

		/// <summary>
		/// Calling convention of the exported method.
		/// </summary> 
		public CallingConvention CallingConvention { get; set; }
	}
}
