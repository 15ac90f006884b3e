using System.Resources;
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;
using System.CodeDom.Compiler;

namespace TELLAVO.Base.Properties
{
	[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0"), 
	DebuggerNonUserCode]
	internal class Resources
	{
		private static ResourceManager resourceMan;

		private static CultureInfo resourceCulture;

		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				if (object.ReferenceEquals(resourceMan, null))
				{
					resourceMan = new ResourceManager("TELLAVO.Base.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			get
			{
				return resourceCulture;
			}
			set
			{
				resourceCulture = value;
			}
		}

		internal static string TryingStartServer
		{
			get
			{
				return ResourceManager.GetString("TryingStartServer", resourceCulture);
			}
		}

		internal static string WaitingForThreadStop
		{
			get
			{
				return ResourceManager.GetString("WaitingForThreadStop", resourceCulture);
			}
		}

		internal static string StopServer
		{
			get
			{
				return ResourceManager.GetString("StopServer", resourceCulture);
			}
		}

		internal static string WaitingForClientConnection
		{
			get
			{
				return ResourceManager.GetString("WaitingForClientConnection", resourceCulture);
			}
		}

		internal static string ConnectionAlreadyUse
		{
			get
			{
				return ResourceManager.GetString("ConnectionAlreadyUse", resourceCulture);
			}
		}

		internal static string ClientConnectionFrom
		{
			get
			{
				return ResourceManager.GetString("ClientConnectionFrom", resourceCulture);
			}
		}

		internal static string ExitedClientConnection
		{
			get
			{
				return ResourceManager.GetString("ExitedClientConnection", resourceCulture);
			}
		}

		internal static string ClientConnectionException
		{
			get
			{
				return ResourceManager.GetString("ClientConnectionException", resourceCulture);
			}
		}
	}
}
