// Mink's tests: they start the applet through MinkApplet.Main and use it as its user would.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Gtk;

/// <summary>
/// The tests run in order against one shared applet. Each test writes fake printers as files in
/// mPrinters, named like usb2 or parport1, and then reads the tooltip.
/// </summary>
class Tests {
	const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
	static int mPassed, mFailed;
	/// <summary>
	/// The directory takes the unique temporary file name plus ".d", so every run gets its own
	/// printers directory.
	/// </summary>
	static string mPrinters = Directory.CreateDirectory (Path.GetTempFileName () + ".d").FullName;
	static GConf.Client mClient = new GConf.Client ();
	static MinkApplet mApplet;

	[DllImport ("libgtk-x11-2.0.so.0")]
	static extern bool gtk_test_widget_click (IntPtr widget, uint button, int modifiers);

	static void Check (string name, bool ok)
	{
		if (ok) {
			mPassed++;
		} else {
			mFailed++;
			Console.WriteLine ("FAIL " + name);
		}
	}

	static void Printer (string name, string text)
	{
		File.WriteAllText (mPrinters + "/" + name, text);
	}

	static int Setting (string name)
	{
		return (int) mClient.Get ("/apps/minkapplet/" + name);
	}

	// the tooltip, once the events waiting are handled
	static string Tip ()
	{
		// Draining pending events runs the delegate that UpdateInkLevel queued with
		// Gtk.Application.Invoke, so the tip read here is current.
		while (Application.EventsPending ())
			Application.RunIteration ();
		return TooltipsData.Get (mApplet).TipText;
	}

	// right-clicks the applet and chooses an item of the menu that it shows
	static void Choose (string label)
	{
		// A button-3 click reaches the applet's ConnectBefore handler, which pops up the menu.
		// Tip() then handles the events that show it.
		gtk_test_widget_click (mApplet.Handle, 3, 0);
		Tip ();
		// A popped-up menu sits in a toplevel window whose child is the Menu. Popdown afterwards
		// keeps the next Choose from finding more than one visible menu.
		foreach (Window window in Window.ListToplevels ())
			if (window.Child is Menu && window.Visible) {
				foreach (MenuItem item in ((Menu) window.Child).Children)
					if (((Label) item.Child).Text == label)
						item.Activate ();
				((Menu) window.Child).Popdown ();
			}
	}

	static void Start ()
	{
		Printer ("usb2", "model: C84\nblack: 80\ncyan: 45\nmagenta: 60\nyellow: 20\n");
		mClient.Set ("/apps/minkapplet/portnumber", 2);
		// MinkApplet.Main runs the GTK loop. This timeout quits that loop, so Main returns while
		// the applet's window stays alive for the other tests.
		GLib.Timeout.Add (300, delegate { Application.Quit (); return false; });
		MinkApplet.Main (new string[0]);
		foreach (Window window in Window.ListToplevels ())
			if (window.Child is MinkApplet)
				mApplet = (MinkApplet) window.Child;
		Check ("start: levels of usb2", Tip () == "C84\nBlack: 80%\nCyan: 45%\nMagenta: 60%\nYellow: 20%");
		Check ("start: default settings", Setting ("port") == 2 && Setting ("minstoupdate") == 5);
	}

	static void InkLevels ()
	{
		Printer ("usb2", "model: K\nblack: 7\n");
		Choose ("Update");
		Check ("ink levels: black", Tip () == "K\nBlack: 7%");
		Printer ("usb2", "model: P\nphoto: 2\ncolor: 1\n");
		Choose ("Update");
		Check ("ink levels: color and photo", Tip () == "P\nColor: 1%\nPhoto: 2%");
		Printer ("usb2", "model: S\nblack: 1\ncyan: 2\nmagenta: 3\nyellow: 4\nphotocyan: 5\nphotomagenta: 6\nphotoyellow: 7\n");
		mApplet.UpdateInkLevel ();
		Check ("ink levels: seven", Tip () == "S\nBlack: 1%\nCyan: 2%\nMagenta: 3%\nYellow: 4%\nPhoto cyan: 5%\nPhoto magenta: 6%\nPhoto yellow: 7%");
		File.Delete (mPrinters + "/usb2");
		mApplet.UpdateInkLevel ();
		Check ("ink levels: no printer", Tip () == "Could not read the printer: DEV_USB_LP_INACCESSIBLE");
	}

	static void Timer ()
	{
		// With mMinsToUpdate at 3, the first two TimerRefresh calls must leave the failure tip
		// from the deleted usb2. Only the third call reads the newly written printer.
		typeof (MinkApplet).GetField ("mMinsToUpdate", Private).SetValue (mApplet, 3);
		Printer ("usb2", "model: K\nblack: 1\n");
		object[] timer = { Activator.CreateInstance (typeof (MinkApplet).Assembly.GetType ("MinkTimer")) };
		MethodInfo refresh = typeof (MinkApplet).GetMethod ("TimerRefresh", Private);
		refresh.Invoke (mApplet, timer);
		refresh.Invoke (mApplet, timer);
		Check ("timer: not before the third minute", Tip ().StartsWith ("Could not"));
		refresh.Invoke (mApplet, timer);
		Check ("timer: on the third minute", Tip () == "K\nBlack: 1%");
	}

	static void Preferences ()
	{
		Choose ("Preferences");
		// The rows are read by position: the port combo is row 0, the minutes spinner is row 1 and
		// the device number spinner is row 2, each spinner being the second child of its HBox.
		Window dialog = (Window) typeof (MinkApplet).GetField ("mPreferencesDialog", Private).GetValue (mApplet);
		Widget[] rows = ((VBox) dialog.Child).Children;
		Printer ("usb1", "model: K\nblack: 10\n");
		((SpinButton) ((HBox) rows[2]).Children[1]).Value = 1;
		Check ("preferences: device number", Setting ("portnumber") == 1 && Tip () == "K\nBlack: 10%");
		Printer ("parport1", "model: C\ncolor: 20\n");
		((ComboBox) rows[0]).Active = 0;
		Check ("preferences: port", Setting ("port") == 1 && Tip () == "C\nColor: 20%");
		((SpinButton) ((HBox) rows[1]).Children[1]).Value = 7;
		Check ("preferences: minutes", Setting ("minstoupdate") == 7);
		dialog.Destroy ();
	}

	static void About ()
	{
		AboutDialog about = null;
		// The check is scheduled before Choose, so it runs from the main loop once the dialog
		// exists. It sets about, which the final check needs to be non-null.
		GLib.Timeout.Add (100, delegate {
			about = (AboutDialog) typeof (MinkApplet).GetField ("mAboutDialog", Private).GetValue (mApplet);
			Check ("about: name", about.ProgramName + " " + about.Version == "Mink - Printer Ink Monitor 0.1");
			foreach (Button button in about.ActionArea.Children)
				if (button.Label == "gtk-close")
					button.Click ();
			return false;
		});
		Choose ("About");
		Check ("about: Close closes it", about != null && Array.IndexOf (Window.ListToplevels (), about) < 0);
	}

	/// <summary>
	/// Catching here turns an exception into one failure named by its trace, and the remaining
	/// tests still run.
	/// </summary>
	static void Run (System.Action test)
	{
		try {
			test ();
		} catch (Exception e) {
			Check (e.ToString (), false);
		}
	}

	static int Main ()
	{
		// This is set before the applet starts, so every ink-level read looks in the temporary
		// printers directory.
		Environment.SetEnvironmentVariable ("INKLEVEL_PRINTERS", mPrinters);
		Run (Start);
		Run (InkLevels);
		Run (Timer);
		Run (Preferences);
		Run (About);
		Console.WriteLine ("{0} passed, {1} failed", mPassed, mFailed);
		// The exit code is the failure count, which is zero only when every check passed.
		return mFailed;
	}
}
