/*
 * A GNOME panel applet that shows a printer icon and declares a native get_ink_level call that
 * fills an ink_level struct for a chosen port type and device number. Main registers the applet
 * type with the panel factory, and the panel then calls Creation. Creation builds the icon and
 * right-click menu, loads the port, device number and refresh interval from GConf, starts a
 * one-minute timer and runs a first UpdateInkLevel. The timer counts elapsed minutes in a
 * MinkTimer and calls UpdateInkLevel once the count reaches the interval. The preferences window
 * edits the same three fields, writes each change back to GConf and refreshes at once.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

using Gnome;
using Gtk;

/// <summary>
/// State handed to the timer callback: counter holds the minutes elapsed since the last refresh.
/// </summary>
class MinkTimer {
    public int counter;
    public Timer timer;
}

public partial class MinkApplet : Gnome.PanelApplet {
	
	/// <summary>
	/// Set in Creation before the first refresh; the timer callback refreshes through this static
	/// reference.
	/// </summary>
	static MinkApplet mInstance;
	static Gnome.Program mProgram;
	/// <summary>
	/// Holds an inklevel_port value (1 parallel, 2 USB); the preferences combo box shows it at
	/// index mPort - 1.
	/// </summary>
	private int mPort;
    private int mPortnumber;
    /* refresh interval in minutes */
    private int mMinsToUpdate;
	
	Gnome.BonoboUIVerb [] mMenuVerbs;
	
	Gtk.Tooltips mTips;
	Gtk.Window mPreferencesDialog;
	Gtk.AboutDialog mAboutDialog;
	/* held so that the timer is not collected */
	Timer mTimer;
	
	/// <summary>
	/// Members have no explicit values, so they run from 0 to 8 in this order.
	/// </summary>
	enum inklevel_type {
		RESPONSE_INVALID,
		ONE_COLOR_FOUND,
		ONE_BLACK_COLOR_FOUND,
		TWO_COLORS_FOUND,
		TWO_PHOTO_COLORS_FOUND,
		THREE_COLORS_FOUND,
		FOUR_COLORS_FOUND,
		SIX_COLORS_FOUND,
		SEVEN_COLORS_FOUND,
	};
	
	/// <summary>
	/// The combo box index mapping relies on PARPORT being 1 and USB being 2.
	/// </summary>
	enum inklevel_port {
		USB = 2,
		PARPORT = 1,
		
	};
	
	enum inklevel_misc {
		MODEL_NAME_LENGTH = 100,
	};
	
	/// <summary>
	/// OK is 0 and every failure code is negative.
	/// </summary>
	enum inklevel_status {
		OK,
		ERROR = -1,
		DEV_PARPORT_INACCESSIBLE = -2,
		DEV_LP_INACCESSIBLE = -3,
		COULD_NOT_GET_DEVICE_ID = -4,
		DEV_USB_LP_INACCESSIBLE = -5,
		UNKNOWN_PORT_SPECIFIED = -6,
		NO_PRINTER_FOUND = -7,
		NO_DEVICE_CLASS_FOUND = -8,
		NO_CMD_TAG_FOUND = -9,
		PRINTER_NOT_SUPPORTED = -10,
		NO_INK_LEVEL_FOUND = -11,
		COULD_NOT_WRITE_TO_PRINTER = -12,
		COULD_NOT_READ_FROM_PRINTER = -13,
		COULD_NOT_PARSE_RESPONSE_FROM_PRINTER = -14,
	};
	
	/// <summary>
	/// Sequential layout: a 100-byte model buffer followed by the ushort fields in this exact
	/// order; reordering or retyping fields changes the memory layout the native call writes into.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct ink_level {
		/// <summary>
		/// Size pads this one-byte struct to MODEL_NAME_LENGTH bytes, so it reserves an inline
		/// 100-byte block inside ink_level.
		/// </summary>
		[StructLayout(LayoutKind.Sequential,Size=(int)(inklevel_misc.MODEL_NAME_LENGTH))]
		public struct ModelNameBuffer {
			public byte FirstByte;
		}

		internal ModelNameBuffer model;
		
		public ushort type;
		
		public ushort black;
		public ushort color;
		
		public ushort cyan;
		public ushort magenta;
		public ushort yellow;
		
		public ushort photo;
		public ushort photocyan;
		public ushort photomagenta;
		public ushort photoyellow;
	};
	
	/// <summary>
	/// The struct is passed by ref, so the native side writes its results directly into the
	/// caller's ink_level.
	/// </summary>
	[DllImport ("inklevel", EntryPoint="get_ink_level", CharSet=CharSet.Ansi, ExactSpelling=false)]
	public static extern int
		get_ink_level (int port,
		int portnumber,
		ref ink_level level);

	/// <summary>
	/// Wraps the native applet handle supplied by the panel factory.
	/// </summary>
	public MinkApplet(IntPtr raw) : base(raw) {}
	
	public override string IID {
		get {
			return "OAFIID:MinkApplet";
		}
	}
	
	public override string FactoryIID {
		get {
			return "OAFIID:MinkApplet_Factory";
		}
	}
	
	public static void Main(String[] args)
	{		
		// The Gnome.Program is created before the factory is registered and is kept in a static
		// field.
		mProgram = new Gnome.Program ("MinkApplet", "0.1", Gnome.Modules.UI,
			args);
		Gnome.PanelAppletFactory.Register (typeof(MinkApplet));
	}
	
	public override void Creation() {		
		// Set up default variables
        mPort = (int) inklevel_port.USB;
        // These defaults apply only when GConf lacks a key, because LoadSettings overwrites them
        // and stores them for any missing key.
        mPortnumber = 0;
        mMinsToUpdate = 5;

		// Create our GUI
		Add(new Gtk.Image(Gtk.Stock.Print, Gtk.IconSize.Menu));
		mTips = new Gtk.Tooltips();
		ShowAll();
		
		String SimpleMenu = 
			"<popup name=\"button3\">"+
			"<menuitem name=\"Update\"" +
			" verb=\"Update\"" +
			" _label=\"_Update\"" +
			" pixtype=\"stock\"" +
			" pixname=\"gtk-refresh\"/>" +
			"<menuitem name=\"Preferences\"" +
			" verb=\"ShowPreferences\"" +
			" _label=\"_Preferences\"" +
			" pixtype=\"stock\"" +
			" pixname=\"gtk-properties\"/>" +
			"<menuitem name=\"About\"" +
			" verb=\"ShowAbout\"" +
			" _label=\"_About\"" +
			" pixtype=\"stock\"" +
			" pixname=\"gtk-about\"/>" +
			"</popup>";
		
		// Each verb name must match a verb attribute in the popup XML above, or that menu item has
		// no handler.
		mMenuVerbs = new BonoboUIVerb [] {
			new BonoboUIVerb("Update", UpdateInkLevel),
			new BonoboUIVerb("ShowPreferences", ShowPreferences),
			new BonoboUIVerb("ShowAbout", ShowAbout)
		};
		
		SetupMenu(SimpleMenu,mMenuVerbs);

        // Lets load our gconf settings
        LoadSettings();

        // Setup our timer
        MinkTimer t = new MinkTimer();        
        TimerCallback timerCallback = new TimerCallback( TimerRefresh );
        // System.Threading.Timer fires first after 60 seconds and then every 60 seconds on a
        // thread-pool thread.
        Timer timer = new Timer(timerCallback, t, 60000, 60000);
        t.timer = timer;
        mTimer = timer;
		
		// Run it once at first
		mInstance = this;
		mInstance.UpdateInkLevel();
	}

	private void TimerRefresh( object state )
	{
		MinkTimer t = (MinkTimer) state;
		t.counter++;
        Console.WriteLine ("{0} Checking min {1}.",
                DateTime.Now.TimeOfDay, t.counter);
		// Example: with an interval of 5, refreshes happen at minutes 5, 10 and so on. If the
		// interval drops below the current count (counter 7, new interval 3), the next tick
		// refreshes immediately.
		if (t.counter >= mMinsToUpdate)
		{
			mInstance.UpdateInkLevel();
			t.counter = 0;
		}
	}

    /// <summary>
    /// For each key, the stored value replaces the field; if the key is missing, the current
    /// default is written so the key exists afterwards.
    /// </summary>
    private void LoadSettings()
    {
        GConf.Client client = new GConf.Client ();
        try
        {
            mPort = (int)client.Get ("/apps/minkapplet/port");
        }
        catch (GConf.NoSuchKeyException)
        {
            client.Set ("/apps/minkapplet/port", mPort);
        }
        try
        {
            mPortnumber = (int)client.Get ("/apps/minkapplet/portnumber");
        }
        catch (GConf.NoSuchKeyException)
        {
            client.Set ("/apps/minkapplet/portnumber", mPortnumber);
        }
        try
        {
            mMinsToUpdate = (int)client.Get ("/apps/minkapplet/minstoupdate");
        }
        catch (GConf.NoSuchKeyException)
        {
            client.Set ("/apps/minkapplet/minstoupdate", mMinsToUpdate);
        }
        return;
    }
	
	public void ShowPreferences() {
		// Create new window and what not
        mPreferencesDialog = new Gtk.Window("Mink Preferences");
        VBox main_vbox = new VBox (false, 4);
        mPreferencesDialog.Add (main_vbox);
        
        HBox hbox1 = new HBox (false, 2);
        // First create our spin button to select the port number 
		SpinButton spin1 = new SpinButton (0, 10, 1);
        spin1.Value = mPortnumber;
		spin1.ValueChanged += new EventHandler (OnPortnumberChanged);
		hbox1.PackEnd(spin1);

        Label lbl1 = new Label("Device number");
		hbox1.PackEnd(lbl1);
        // Pack it on our vbox
        main_vbox.PackEnd(hbox1);

        HBox hbox2 = new HBox (false, 2);
        // First create our spin button to select the update interval 
		SpinButton spin2 = new SpinButton (1, 10, 1);
        spin2.Value = mMinsToUpdate;
		spin2.ValueChanged += new EventHandler (OnMinsToUpdateChanged);
		hbox2.PackEnd(spin2);
		Label lbl2 = new Label("Minutes to update");
		hbox2.PackEnd(lbl2);
        // Pack it on our vbox
        main_vbox.PackEnd(hbox2);

        // Create our combo box for the port selection
		ComboBox combobox = ComboBox.NewText ();
		combobox.AppendText("Parallel Port");
		combobox.AppendText("USB");
        // Parallel Port (1) maps to index 0 and USB (2) to index 1, so the text order above must
        // follow the enum values.
        combobox.Active = mPort - 1;
		combobox.Changed += new EventHandler (OnComboBoxChanged);
        main_vbox.PackEnd(combobox);
        
		mPreferencesDialog.ShowAll ();
	}
	
	/// <summary>
	/// Each change handler follows the same pattern: update the field, persist it to GConf, then
	/// refresh immediately.
	/// </summary>
	private void OnPortnumberChanged(object source, EventArgs args)
	{
		SpinButton spin = source as SpinButton;
		mPortnumber = spin.ValueAsInt;
		GConf.Client client = new GConf.Client ();
		client.Set ("/apps/minkapplet/portnumber", mPortnumber);
		UpdateInkLevel();
	}

	private void OnMinsToUpdateChanged(object source, EventArgs args)
	{
		SpinButton spin = source as SpinButton;
		mMinsToUpdate = spin.ValueAsInt;
		GConf.Client client = new GConf.Client ();
		client.Set ("/apps/minkapplet/minstoupdate", mMinsToUpdate);
		UpdateInkLevel();
	}

	private void OnComboBoxChanged (object o, EventArgs args) 
	{
		ComboBox box = o as ComboBox;
		if (o == null) return;
		
		TreeIter iter;
		if (box.GetActiveIter (out iter)) {
			// The selection is matched by its text; anything other than "USB" selects the parallel
			// port.
			if ((string) box.Model.GetValue (iter, 0) == "USB")
				mPort = (int) inklevel_port.USB; 
			else
				mPort = (int) inklevel_port.PARPORT;
			GConf.Client client = new GConf.Client ();
			client.Set ("/apps/minkapplet/port", mPort);
			UpdateInkLevel();
		}
	}
	
	public void ShowAbout() {
		String[] authors = { "Jane Example" };
		String[] documenters = { "Jane Example" };
		
        mAboutDialog = new Gtk.AboutDialog();
        mAboutDialog.Authors = authors;
        mAboutDialog.Documenters = documenters;
        mAboutDialog.Copyright = "2006 Jane Example";
        mAboutDialog.License = "GPL 2.0";
        mAboutDialog.Name = "Mink - Printer Ink Monitor";
        mAboutDialog.Version = "0.1";
        mAboutDialog.Website = "http://mink.example/";
        
        // Run blocks until the dialog is closed, and then the dialog is destroyed, so each call
        // builds a new one.
        mAboutDialog.Run ();
        mAboutDialog.Destroy ();
	}
};
