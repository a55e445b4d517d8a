/*
 * Stand-in for Windows' iphlpapi.dll: only GetBestInterface, which NetworkInformation calls to
 * find the adapter that reaches an address. It answers with the index of the interface that
 * holds the source address this machine picks for that destination.
 */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netinet/in.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define ERROR_NETWORK_UNREACHABLE 1231

int GetBestInterface(uint32_t destAddr, uint32_t *bestIfIndex)
{
    struct sockaddr_in dest = { .sin_family = AF_INET, .sin_port = htons(9) }, source;
    socklen_t length = sizeof source;
    dest.sin_addr.s_addr = destAddr; /* already in network order */

    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (fd < 0)
        return ERROR_NETWORK_UNREACHABLE;
    int ok = connect(fd, (struct sockaddr *)&dest, sizeof dest) == 0 &&
             getsockname(fd, (struct sockaddr *)&source, &length) == 0;
    close(fd);
    if (!ok)
        return ERROR_NETWORK_UNREACHABLE;

    struct ifaddrs *all, *ifa;
    if (getifaddrs(&all) != 0)
        return ERROR_NETWORK_UNREACHABLE;
    int result = ERROR_NETWORK_UNREACHABLE;
    for (ifa = all; ifa; ifa = ifa->ifa_next) {
        if (ifa->ifa_addr && ifa->ifa_addr->sa_family == AF_INET &&
            ((struct sockaddr_in *)ifa->ifa_addr)->sin_addr.s_addr == source.sin_addr.s_addr) {
            *bestIfIndex = if_nametoindex(ifa->ifa_name);
            result = 0;
            break;
        }
    }
    freeifaddrs(all);
    return result;
}
