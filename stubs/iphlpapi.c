/* Stand-in for Windows's iphlpapi.dll on Linux: only SendARP, as src/Scan.cs calls it.
   Build: gcc -shared -fPIC -o stubs/libiphlpapi.so stubs/iphlpapi.c (stubs/lan does it).
   Needs root (an AF_PACKET socket). */
#include <arpa/inet.h>
#include <ifaddrs.h>
#include <linux/if_packet.h>
#include <net/ethernet.h>
#include <net/if.h>
#include <netinet/if_ether.h>
#include <poll.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define ERROR_BAD_NET_NAME 67
#define ERROR_GEN_FAILURE 31

/* dest and src are IPv4 addresses in network byte order, as Windows's IPAddr. */
int SendARP(unsigned int dest, unsigned int src, void *mac, unsigned int *len)
{
    struct ifaddrs *all, *a;
    char name[IF_NAMESIZE] = "";
    unsigned int own = 0;
    (void)src;
    if (getifaddrs(&all) != 0) return ERROR_GEN_FAILURE;
    for (a = all; a; a = a->ifa_next) {
        if (!a->ifa_addr || a->ifa_addr->sa_family != AF_INET || (a->ifa_flags & IFF_LOOPBACK)) continue;
        unsigned int ip = ((struct sockaddr_in *)a->ifa_addr)->sin_addr.s_addr;
        unsigned int mask = ((struct sockaddr_in *)a->ifa_netmask)->sin_addr.s_addr;
        if ((ip & mask) == (dest & mask)) { strncpy(name, a->ifa_name, IF_NAMESIZE - 1); own = ip; break; }
    }
    freeifaddrs(all);
    if (!name[0]) return ERROR_BAD_NET_NAME;

    int s = socket(AF_PACKET, SOCK_DGRAM, htons(ETH_P_ARP));
    if (s < 0) return ERROR_GEN_FAILURE;
    struct ifreq ifr;
    memset(&ifr, 0, sizeof ifr);
    strncpy(ifr.ifr_name, name, IF_NAMESIZE - 1);
    unsigned char me[6];
    /* hwaddr and ifindex share a union in ifreq: copy the MAC out before asking the index. */
    if (ioctl(s, SIOCGIFHWADDR, &ifr) < 0) { close(s); return ERROR_GEN_FAILURE; }
    memcpy(me, ifr.ifr_hwaddr.sa_data, 6);
    if (ioctl(s, SIOCGIFINDEX, &ifr) < 0) { close(s); return ERROR_GEN_FAILURE; }
    /* Windows answers its own address with its own MAC, without asking the wire. */
    if (dest == own) { memcpy(mac, me, 6); *len = 6; close(s); return 0; }

    struct sockaddr_ll to = { .sll_family = AF_PACKET, .sll_protocol = htons(ETH_P_ARP), .sll_ifindex = ifr.ifr_ifindex, .sll_halen = 6 };
    memset(to.sll_addr, 0xff, 6);
    if (bind(s, (struct sockaddr *)&to, sizeof to) < 0) { close(s); return ERROR_GEN_FAILURE; }
    struct ether_arp req = { 0 };
    req.arp_hrd = htons(ARPHRD_ETHER); req.arp_pro = htons(ETH_P_IP); req.arp_hln = 6; req.arp_pln = 4; req.arp_op = htons(ARPOP_REQUEST);
    memcpy(req.arp_sha, me, 6); memcpy(req.arp_spa, &own, 4); memcpy(req.arp_tpa, &dest, 4);
    if (sendto(s, &req, sizeof req, 0, (struct sockaddr *)&to, sizeof to) < 0) { close(s); return ERROR_GEN_FAILURE; }

    /* Wait about a second for the reply from dest; other ARP traffic is passed over. */
    struct timespec t0, t;
    clock_gettime(CLOCK_MONOTONIC, &t0);
    for (;;) {
        clock_gettime(CLOCK_MONOTONIC, &t);
        int left = 1000 - (int)((t.tv_sec - t0.tv_sec) * 1000 + (t.tv_nsec - t0.tv_nsec) / 1000000);
        struct pollfd p = { s, POLLIN, 0 };
        if (left <= 0 || poll(&p, 1, left) <= 0) break;
        struct ether_arp r;
        if (recv(s, &r, sizeof r, 0) < (ssize_t)sizeof r) continue;
        if (ntohs(r.arp_op) == ARPOP_REPLY && memcmp(r.arp_spa, &dest, 4) == 0) {
            memcpy(mac, r.arp_sha, 6); *len = 6; close(s); return 0;
        }
    }
    close(s);
    return ERROR_BAD_NET_NAME;
}
