/*
 * Static helper over the isolated-storage application settings. Public fields hold the key names:
 * options, first play, an instance ID, and Level1Complete through Level16Complete. Set adds or
 * overwrites a value and saves at once. Get returns the stored object or null.
 */
namespace Sand
{
	using System;
	using System.IO.IsolatedStorage;
    using System.Security.Cryptography;

	public static class StorageHandler
	{
		/// <summary>
		/// These are mutable static fields rather than constants, so reassigning one changes the
		/// key every later Set or Get uses.
		/// </summary>
		public static string MusicEnabledName = "MusicEnabled";
		public static string SfxEnabledName = "SfxEnabled";
		public static string HelpEnabledName = "HelpEnabled";
		public static string FirstPlay = "FirstPlay";
		public static string InstanceIDName = "InstanceID";
		public static string Level1Complete = "Level1Complete";
		public static string Level2Complete = "Level2Complete";
		public static string Level3Complete = "Level3Complete";
		public static string Level4Complete = "Level4Complete";
		public static string Level5Complete = "Level5Complete";
		public static string Level6Complete = "Level6Complete";
		public static string Level7Complete = "Level7Complete";
		public static string Level8Complete = "Level8Complete";
		public static string Level9Complete = "Level9Complete";
		public static string Level10Complete = "Level10Complete";
		public static string Level11Complete = "Level11Complete";
		public static string Level12Complete = "Level12Complete";
		public static string Level13Complete = "Level13Complete";
		public static string Level14Complete = "Level14Complete";
		public static string Level15Complete = "Level15Complete";
		public static string Level16Complete = "Level16Complete";

		/// <summary>
		/// Saving on every call persists each change immediately; values are stored as object, so
		/// callers must cast what Get returns.
		/// </summary>
		public static void Set( string name, object value )
		{
			if( IsolatedStorageSettings.ApplicationSettings.Contains( name ) )
			{
				IsolatedStorageSettings.ApplicationSettings[ name ] = value;
			}
			else
			{
				IsolatedStorageSettings.ApplicationSettings.Add( name, value );
			}
			IsolatedStorageSettings.ApplicationSettings.Save();
		}

		/// <summary>
		/// A missing key yields null, so callers casting to a value type such as bool must check
		/// for null first.
		/// </summary>
		public static object Get( string name )
		{
			if( IsolatedStorageSettings.ApplicationSettings.Contains( name ) )
				return IsolatedStorageSettings.ApplicationSettings[ name ];
			else
				return null;
		}

	}
}
