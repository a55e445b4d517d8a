/*
 * Stand-in for the vendor's native cloud API library BriveriaLinkCloudApi.dll: a plain local
 * answer in place of the cloud, not its behaviour.
 *   cmd 2 (GetStunServer) with a ".../wscmd/stunserver" CmdUrl: 200 and the STUN stand-in's host,
 *     from the setting LINKCLOUD_STUN_HOST (default 127.0.0.1).
 *   cmd 3 (Signalinginfo) with a ".../wscmd/signalinginfo" CmdUrl: the request is appended as one
 *     line to the file the setting LINKCLOUD_POST_FILE names (default cloudapi-posts.jsonl), 200.
 *   anything else: 404.
 * Strings come and go as BSTRs in Mono's layout: a 4-byte byte count before the UTF-16 text,
 * allocated with malloc so that Mono's marshaler frees the returned one.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        unsigned c = text[i];
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

static uint16_t *ascii_to_bstr(const char *text)
{
    size_t n = strlen(text);
    uint32_t *block = malloc(sizeof(uint32_t) + (n + 1) * sizeof(uint16_t));
    uint16_t *chars = (uint16_t *)(block + 1);
    block[0] = (uint32_t)(n * sizeof(uint16_t));
    for (size_t i = 0; i <= n; i++)
        chars[i] = (unsigned char)text[i];
    return chars;
}

static const char *setting(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value && *value ? value : fallback;
}

uint16_t *BRIVERIADisposableBindCMD(int cmd, const uint16_t *request)
{
    char *body = request ? utf16_to_utf8(request) : strdup("");
    char answer[512];
    snprintf(answer, sizeof answer, "{\"HttpStatusCode\":\"404\"}");

    if (cmd == 2 && strstr(body, "/wscmd/stunserver")) {
        snprintf(answer, sizeof answer, "{\"HttpStatusCode\":\"200\",\"DataContent\":{\"Host\":\"%s\"}}",
                 setting("LINKCLOUD_STUN_HOST", "127.0.0.1"));
    } else if (cmd == 3 && strstr(body, "/wscmd/signalinginfo")) {
        FILE *file = fopen(setting("LINKCLOUD_POST_FILE", "cloudapi-posts.jsonl"), "a");
        if (file) {
            fprintf(file, "%s\n", body);
            fclose(file);
            snprintf(answer, sizeof answer, "{\"HttpStatusCode\":\"200\",\"DataContent\":\"\"}");
        } else {
            snprintf(answer, sizeof answer, "{\"HttpStatusCode\":\"500\"}");
        }
    }
    free(body);
    return ascii_to_bstr(answer);
}
