/* Stand-in for the fire alarm panel: see panel.h. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "panel.h"

static const char *image_path(void)
{
    const char *path = getenv("PANEL_IMAGE");
    return path && *path ? path : "panel-image.bin";
}

const char *panel_frame(struct panel *p, const unsigned char *data, size_t length)
{
    FILE *image;

    if (!p->boot) {
        if (!memmem(data, length, "Go To Boot", 10))
            return "DT NOK";
        p->boot = 1;
        p->first_data = 1;
        image = fopen(image_path(), "wb");
        if (image)
            fclose(image);
        return "Boot Ready";
    }
    if (length >= 3 && memcmp(data, "DTM", 3) == 0) {
        data += 3;
        length -= 3;
    }
    if (p->first_data) {
        p->first_data = 0;
        if (length >= 10 && memcmp(data, "App Update", 10) == 0) {
            data += 10;
            length -= 10;
        }
    }
    image = fopen(image_path(), "ab");
    if (!image)
        return "DT NOK";
    fwrite(data, 1, length, image);
    fclose(image);
    return "DT OK";
}
