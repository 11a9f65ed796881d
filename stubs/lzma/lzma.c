/* Stand-in for the native LZMA.dll that LzmaCHelper declares: the DecompressionStream_* members
 * CompressionHelper.Decompress calls. Input is gathered by _Write and decoded by _Finish with
 * liblzma's decoder for the .lzma layout LzmaCSHelper writes (5 property bytes, 8-byte
 * little-endian size, data). */
#include <lzma.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static uint8_t *in_buf, *out_buf;
static size_t in_len, in_cap, out_len;

void DecompressionStream_Free(void)
{
    free(in_buf);
    free(out_buf);
    in_buf = out_buf = NULL;
    in_len = in_cap = out_len = 0;
}

int DecompressionStream_Init(int32_t cType, const char *fName)
{
    (void)cType;
    (void)fName;
    DecompressionStream_Free();
    return 1;
}

int DecompressionStream_Write(const uint8_t *data, int32_t len)
{
    if (len < 0)
        return 0;
    if (in_len + len > in_cap) {
        size_t cap = (in_len + len) * 2;
        uint8_t *p = realloc(in_buf, cap);
        if (!p)
            return 0;
        in_buf = p;
        in_cap = cap;
    }
    memcpy(in_buf + in_len, data, len);
    in_len += len;
    return 1;
}

int DecompressionStream_Finish(void)
{
    lzma_stream strm = LZMA_STREAM_INIT;
    size_t out_cap = in_len * 4 + 4096;
    lzma_ret ret;

    if (lzma_alone_decoder(&strm, UINT64_MAX) != LZMA_OK)
        return 0;
    out_buf = malloc(out_cap);
    strm.next_in = in_buf;
    strm.avail_in = in_len;
    strm.next_out = out_buf;
    strm.avail_out = out_cap;
    do {
        ret = lzma_code(&strm, LZMA_FINISH);
        if (ret == LZMA_OK && strm.avail_out == 0) {
            uint8_t *p = realloc(out_buf, out_cap * 2);
            if (!p)
                break;
            out_buf = p;
            strm.next_out = out_buf + out_cap;
            strm.avail_out = out_cap;
            out_cap *= 2;
        }
    } while (ret == LZMA_OK);
    out_len = strm.total_out;
    lzma_end(&strm);
    return ret == LZMA_STREAM_END;
}

int32_t DecompressionStream_GetOutBufferLen(void)
{
    return (int32_t)out_len;
}

void DecompressionStream_GetOutBuffer(uint8_t *dst, int32_t start, int32_t size)
{
    memcpy(dst, out_buf + start, size);
}
