/*
 * Asks get_ink_level about the printer at mPort and mPortnumber, then builds the tooltip from the
 * model text at the start of the returned struct, followed by one line for each ink that the
 * reported type covers. InkLine formats those lines. The finished text is handed to the GTK main
 * loop rather than set directly.
 */
using System;
using System.Runtime.InteropServices;

public partial class MinkApplet {

	// Reads the printer and shows its model and ink levels, or why it could not, in the tooltip.
	public void UpdateInkLevel()
	{
		ink_level level = new ink_level();
		int status = get_ink_level (mPort, mPortnumber, ref level);
		String text;
		if (status != (int) inklevel_status.OK) {
			// Casting to inklevel_status prints the enum's name, such as DEV_USB_LP_INACCESSIBLE,
			// or the bare number if the value has no name.
			text = "Could not read the printer: " + (inklevel_status) status;
		} else {
			// Pinning a boxed copy of level lets PtrToStringAnsi read the NUL-terminated text that
			// starts at the struct's first byte.
			GCHandle handle = GCHandle.Alloc (level, GCHandleType.Pinned);
			text = Marshal.PtrToStringAnsi (handle.AddrOfPinnedObject ());
			handle.Free ();
			inklevel_type type = (inklevel_type) level.type;
			if (type == inklevel_type.RESPONSE_INVALID)
				text += "\nThe printer's answer was invalid";
			if (type == inklevel_type.ONE_BLACK_COLOR_FOUND || type == inklevel_type.TWO_COLORS_FOUND
				|| type >= inklevel_type.FOUR_COLORS_FOUND)
				text += InkLine ("Black", level.black);
			if (type == inklevel_type.ONE_COLOR_FOUND || type == inklevel_type.TWO_COLORS_FOUND
				|| type == inklevel_type.TWO_PHOTO_COLORS_FOUND)
				text += InkLine ("Color", level.color);
			if (type == inklevel_type.TWO_PHOTO_COLORS_FOUND)
				text += InkLine ("Photo", level.photo);
			// These >= tests rely on the declared order of inklevel_type. For SEVEN_COLORS_FOUND
			// the lines come out as Black, Cyan, Magenta, Yellow, Photo cyan, Photo magenta, Photo
			// yellow.
			if (type >= inklevel_type.THREE_COLORS_FOUND)
				text += InkLine ("Cyan", level.cyan) + InkLine ("Magenta", level.magenta)
					+ InkLine ("Yellow", level.yellow);
			if (type >= inklevel_type.SIX_COLORS_FOUND)
				text += InkLine ("Photo cyan", level.photocyan) + InkLine ("Photo magenta", level.photomagenta);
			if (type == inklevel_type.SEVEN_COLORS_FOUND)
				text += InkLine ("Photo yellow", level.photoyellow);
		}
		// the timer calls this from a thread-pool thread
		Gtk.Application.Invoke (delegate { mTips.SetTip (this, text, null); });
	}

	static String InkLine(String ink, ushort percent)
	{
		// Each line starts with the newline, so the model text stays first with nothing after the
		// last line. For example, InkLine("Black", 80) gives "\nBlack: 80%".
		return "\n" + ink + ": " + percent + "%";
	}
};
