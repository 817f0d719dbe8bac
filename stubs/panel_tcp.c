/* Stand-in for the panel's communication processor on TCP port 23 (loopback), a device these
 * machines lack. It greets with "CCP CONNECTED", answers the pass-through request (a frame that
 * starts with 0x01) with "DT OK", and hands every other frame to the panel of panel.c. One read
 * is one frame. It serves one connection after another until it is stopped. */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>
#include "panel.h"

int main(void)
{
    struct sockaddr_in address;
    int server = socket(AF_INET, SOCK_STREAM, 0);
    int on = 1;

    memset(&address, 0, sizeof address);
    address.sin_family = AF_INET;
    address.sin_port = htons(23);
    address.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    setsockopt(server, SOL_SOCKET, SO_REUSEADDR, &on, sizeof on);
    if (bind(server, (struct sockaddr *)&address, sizeof address) != 0 || listen(server, 4) != 0) {
        perror("panel-tcp: 127.0.0.1:23");
        return 1;
    }
    printf("panel-tcp: listening on 127.0.0.1:23\n");
    fflush(stdout);
    for (;;) {
        unsigned char frame[256];
        struct panel panel = { 0, 0 };
        ssize_t length;
        int client = accept(server, NULL, NULL);

        if (client < 0)
            continue;
        write(client, "CCP CONNECTED", 13);
        while ((length = read(client, frame, sizeof frame)) > 0) {
            const char *answer = !panel.boot && frame[0] == 0x01 ? "DT OK" : panel_frame(&panel, frame, length);
            write(client, answer, strlen(answer));
        }
        close(client);
    }
}
