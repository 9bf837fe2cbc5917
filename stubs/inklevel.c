/* Stand-in for the old libinklevel that Mink was written against, and for the printer that it reads:
 * Debian's libinklevel5 has another interface, and no printer is attached here.
 * A printer is a text file usb<N> (port 2) or parport<N> (port 1) in the folder that
 * $INKLEVEL_PRINTERS names, of lines "model: NAME" and "INK: PERCENT", INK a level below. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

struct ink_level {
	char model[100];
	unsigned short type;
	unsigned short levels[9]; /* in the order of inks */
};

static const char *inks[] = { "black", "color", "cyan", "magenta", "yellow",
	"photo", "photocyan", "photomagenta", "photoyellow" };

/* the inks of each type, a bit for each in the order above, by the number of the type */
static const int types[] = { 0, 0x002, 0x001, 0x003, 0x022, 0x01c, 0x01d, 0x0dd, 0x1dd };

int get_ink_level(int port, int portnumber, struct ink_level *level)
{
	char path[4096], line[256], ink[64];
	int found = 0, percent, i;
	FILE *printer;

	memset(level, 0, sizeof *level);
	if (port != 1 && port != 2)
		return -6; /* UNKNOWN_PORT_SPECIFIED */
	snprintf(path, sizeof path, "%s/%s%d", getenv("INKLEVEL_PRINTERS"),
		port == 2 ? "usb" : "parport", portnumber);
	printer = fopen(path, "r");
	if (!printer)
		return port == 2 ? -5 : -2; /* DEV_USB_LP_INACCESSIBLE, DEV_PARPORT_INACCESSIBLE */
	while (fgets(line, sizeof line, printer)) {
		if (sscanf(line, "model: %99[^\n]", level->model) == 1
			|| sscanf(line, "%63[^:]: %d", ink, &percent) != 2)
			continue;
		for (i = 0; i < 9; i++)
			if (!strcmp(ink, inks[i])) {
				found |= 1 << i;
				level->levels[i] = percent;
			}
	}
	fclose(printer);
	if (!found)
		return -11; /* NO_INK_LEVEL_FOUND */
	for (i = 8; i > 0 && types[i] != found; i--)
		;
	level->type = i; /* 0, RESPONSE_INVALID, where no type has these inks */
	return 0;
}
