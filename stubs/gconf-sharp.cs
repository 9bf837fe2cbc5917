// Stand-in for gconf-sharp, which no registry serves: GConf.Client hands on to Debian's libgconf-2,
// so the settings live in GConf. Only int values, the only kind that Mink stores.
using System;
using System.Runtime.InteropServices;

namespace GConf {

	public class NoSuchKeyException : Exception {
		public NoSuchKeyException (string key) : base (key) {}
	}

	public class Client {
		const string Library = "libgconf-2.so.4";
		[DllImport (Library)] static extern IntPtr gconf_client_get_default ();
		[DllImport (Library)] static extern IntPtr gconf_client_get (IntPtr client, string key, out IntPtr error);
		[DllImport (Library)] static extern int gconf_value_get_int (IntPtr value);
		[DllImport (Library)] static extern void gconf_value_free (IntPtr value);
		[DllImport (Library)] static extern bool gconf_client_set_int (IntPtr client, string key, int value, out IntPtr error);

		IntPtr mClient = gconf_client_get_default ();

		public object Get (string key)
		{
			IntPtr error;
			IntPtr value = gconf_client_get (mClient, key, out error);
			if (value == IntPtr.Zero)
				throw new NoSuchKeyException (key);
			int result = gconf_value_get_int (value);
			gconf_value_free (value);
			return result;
		}

		public void Set (string key, object value)
		{
			IntPtr error;
			// Only int values here; gconf-sharp also stores strings, bools and floats.
			gconf_client_set_int (mClient, key, (int) value, out error);
		}
	}
}
