// Stand-in for gnome-sharp and the GNOME 2 panel (libpanel-applet-2), which no registry serves.
// It holds only what Mink's applet uses, so that the applet runs in a small window as in the panel.
using System;
using System.Runtime.InteropServices;
using System.Xml;
using Gtk;

namespace Gnome {

	public enum Modules { UI }

	public class Program {
		public Program (string appId, string version, Modules module, string[] args)
		{
			// Version and module are ignored, and only Gtk is set up, not the GNOME libraries as
			// in gnome-sharp.
			Application.Init (appId, ref args);
		}
	}

	public delegate void BonoboUIVerbHandler ();

	public class BonoboUIVerb {
		public string Name;
		public BonoboUIVerbHandler Handler;

		public BonoboUIVerb (string name, BonoboUIVerbHandler handler)
		{
			Name = name;
			Handler = handler;
		}
	}

	public abstract class PanelApplet : EventBox {
		Menu mMenu;

		protected PanelApplet (IntPtr raw) : base (raw) {}

		public abstract string IID { get; }
		public abstract string FactoryIID { get; }
		public abstract void Creation ();

		// Builds the right-click menu from the <popup> XML, each item calling the verb it names.
		public void SetupMenu (string xml, BonoboUIVerb[] verbs)
		{
			XmlDocument popup = new XmlDocument ();
			popup.LoadXml (xml);
			mMenu = new Menu ();
			foreach (XmlElement element in popup.GetElementsByTagName ("menuitem")) {
				ImageMenuItem item = new ImageMenuItem (element.GetAttribute ("_label"));
				item.Image = new Image (element.GetAttribute ("pixname"), IconSize.Menu);
				foreach (BonoboUIVerb verb in verbs) {
					BonoboUIVerbHandler handler = verb.Handler;
					if (verb.Name == element.GetAttribute ("verb"))
						item.Activated += delegate { handler (); };
				}
				mMenu.Append (item);
			}
			mMenu.ShowAll ();
			ButtonPressEvent += OnButtonPress;
		}

		[GLib.ConnectBefore]
		void OnButtonPress (object o, ButtonPressEventArgs args)
		{
			if (args.Event.Button == 3)
				mMenu.Popup ();
		}
	}

	public class PanelAppletFactory {
		[DllImport ("libgtk-x11-2.0.so.0")]
		static extern IntPtr gtk_event_box_new ();

		// Plays the panel: puts the applet into a window, creates it and runs until the window closes.
		public static void Register (Type type)
		{
			PanelApplet applet = (PanelApplet) Activator.CreateInstance (type, gtk_event_box_new ());
			Window window = new Window (applet.IID);
			window.DeleteEvent += delegate { Application.Quit (); };
			window.Add (applet);
			applet.Creation ();
			window.ShowAll ();
			Application.Run ();
		}
	}
}
