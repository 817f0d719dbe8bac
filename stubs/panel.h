/* Stand-in for the fire alarm panel (a device these machines lack), shared by the TCP and the
 * USB HID stand-ins. It starts in its main application, answers "Go To Boot" with "Boot Ready"
 * and then, in boot mode, answers every data frame "DT OK" and appends its bytes, less the "DTM"
 * marker and the leading "App Update" command, to the image file named by PANEL_IMAGE
 * (panel-image.bin in the working folder when unset). */
#ifndef PANEL_H
#define PANEL_H

#include <stddef.h>

struct panel {
    int boot;       /* 0: main application, 1: boot mode */
    int first_data; /* the next data frame is the first of the image */
};

/* Handles one frame from the host and returns the panel's answer. */
const char *panel_frame(struct panel *p, const unsigned char *data, size_t length);

#endif
