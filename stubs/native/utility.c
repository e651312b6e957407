/*
 * Stand-in for the native Utility library (Utility.dll, built here as libUtility.so): plain C
 * loops that do the work its callers in Tools.cs, MaterialLib and LayerItem ask for.
 * Left out: CUDA (flags are ignored, PrebuildCudaEnv answers 0), rotated outer boxes (getOutBox
 * gives the axis-aligned box, angle 0) and the refinement of box and angle in adjustOutBoxOfSample.
 * Grey images are 1 byte a pixel; a DIB is BGR, 3 bytes a pixel, its stride (w*3+3)&~3 where none
 * is passed.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned char u8;
#define DIBSTRIDE(w) (((w) * 3 + 3) & ~3)
#define CLAMP(v, lo, hi) ((v) < (lo) ? (lo) : (v) > (hi) ? (hi) : (v))

/* Source place of output pixel (x, y) of a w x h crop turned by angle degrees around (cx, cy). */
static void rotated_source(int x, int y, int w, int h, float cx, float cy, float angle, int *sx, int *sy)
{
    double a = angle / 180.0 * M_PI, dx = x + 0.5 - w / 2.0, dy = y + 0.5 - h / 2.0;
    *sx = (int)floor(cx + cos(a) * dx - sin(a) * dy);
    *sy = (int)floor(cy + sin(a) * dx + cos(a) * dy);
}

static int dib_gray(const u8 *p) { return (p[0] + p[1] + p[2]) / 3; }

void getSubDIB(u8 *dib, int w, int h, u8 *sub, int ws, int hs, int sx, int sy)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            int px = sx + x, py = sy + y;
            u8 *d = sub + y * DIBSTRIDE(ws) + x * 3;
            if (px < 0 || py < 0 || px >= w || py >= h) d[0] = d[1] = d[2] = 0;
            else memcpy(d, dib + py * DIBSTRIDE(w) + px * 3, 3);
        }
}

void getSubDIB1(u8 *dib, int w, int h, u8 *sub, int ws, int hs, int cx, int cy, float angle)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            int px, py;
            rotated_source(x, y, ws, hs, cx, cy, angle, &px, &py);
            u8 *d = sub + y * DIBSTRIDE(ws) + x * 3;
            if (px < 0 || py < 0 || px >= w || py >= h) d[0] = d[1] = d[2] = 0;
            else memcpy(d, dib + py * DIBSTRIDE(w) + px * 3, 3);
        }
}

void getSubGray(u8 *gray, int w, int stride, int h, u8 *sub, int ws, int ss, int hs, int sx, int sy)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            int px = sx + x, py = sy + y;
            sub[y * ss + x] = (px < 0 || py < 0 || px >= w || py >= h) ? 0 : gray[py * stride + px];
        }
}

void getSubGray1(u8 *gray, int w, int stride, int h, u8 *sub, int ws, int ss, int hs, float cx, float cy, float angle)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            int px, py;
            rotated_source(x, y, ws, hs, cx, cy, angle, &px, &py);
            sub[y * ss + x] = (px < 0 || py < 0 || px >= w || py >= h) ? 0 : gray[py * stride + px];
        }
}

void getSubGrayFromDIB(u8 *dib, int w, int h, u8 *sub, int ws, int ss, int hs, int sx, int sy)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            int px = sx + x, py = sy + y;
            sub[y * ss + x] = (px < 0 || py < 0 || px >= w || py >= h) ? 0 : dib_gray(dib + py * DIBSTRIDE(w) + px * 3);
        }
}

void getSubGrayFromDIB1(u8 *dib, int w, int h, u8 *sub, int ws, int ss, int hs, float cx, float cy, float angle)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            int px, py;
            rotated_source(x, y, ws, hs, cx, cy, angle, &px, &py);
            sub[y * ss + x] = (px < 0 || py < 0 || px >= w || py >= h) ? 0 : dib_gray(dib + py * DIBSTRIDE(w) + px * 3);
        }
}

void clearSubGray(u8 *gray, int w, int stride, int h, int sx, int sy, int cw, int ch)
{
    for (int y = CLAMP(sy, 0, h); y < CLAMP(sy + ch, 0, h); y++)
        for (int x = CLAMP(sx, 0, w); x < CLAMP(sx + cw, 0, w); x++)
            gray[y * stride + x] = 255;
}

void pickColor(u8 *dib, int w, int stride, int h, int colorType, int px, int py, int r, int *rgb, int *color3)
{
    long sum[3] = {0, 0, 0}, n = 0;
    for (int y = CLAMP(py - r, 0, h); y <= py + r && y < h; y++)
        for (int x = CLAMP(px - r, 0, w); x <= px + r && x < w; x++, n++)
            for (int c = 0; c < 3; c++)
                sum[c] += dib[y * stride + x * 3 + c];
    for (int c = 0; c < 3; c++)
    {
        color3[c] = n ? (int)(sum[c] / n) : 0;
        rgb[2 - c] = color3[c];
    }
}

void getLayerFromDIB(u8 *dib, u8 *gray, int w, int strideGray, int h, int v1, int v2, int v3, int colorType, int e1, int e2, int e3, char cuda)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            u8 *p = dib + y * DIBSTRIDE(w) + x * 3;
            gray[y * strideGray + x] = (abs(p[0] - v1) <= e1 && abs(p[1] - v2) <= e2 && abs(p[2] - v3) <= e3) ? 255 : 0;
        }
}

void DIB2Mono(u8 *dib, u8 *mono, int w, int strideGray, int h, int channel, int thresh)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            mono[y * strideGray + x] = dib[y * DIBSTRIDE(w) + x * 3 + channel] > thresh ? 255 : 0;
}

void getDIBHistogram(u8 *dib, int w, int stride, int h, int colorType, int *h1, int *h2, int *h3)
{
    int *hist[3] = {h1, h2, h3};
    for (int c = 0; c < 3; c++)
        memset(hist[c], 0, 256 * sizeof(int));
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            for (int c = 0; c < 3; c++)
                hist[c][dib[y * stride + x * 3 + c]]++;
}

/* Grey of a BGR pixel for a channel code: R=0, G, B, RG, RB, GB, RGB, Gray=7 (pairs and triples are means). */
static int channel_value(int code, int b, int g, int r)
{
    switch (code)
    {
    case 0: return r;
    case 1: return g;
    case 2: return b;
    case 3: return (r + g) / 2;
    case 4: return (r + b) / 2;
    case 5: return (g + b) / 2;
    default: return (r + g + b) / 3;
    }
}

/* Demosaics the 2x2 cell holding (x, y): BGGR=0, RGGB, GRBG, GBRG=3. */
static void bayer_cell(int type, const u8 *bayer, int stride, int w, int h, int x, int y, int *b, int *g, int *r)
{
    static const int red[4][2] = {{1, 1}, {0, 0}, {1, 0}, {0, 1}}, blue[4][2] = {{0, 0}, {1, 1}, {0, 1}, {1, 0}};
    int cx = x & ~1, cy = y & ~1, t = type & 3;
#define AT(dx, dy) bayer[CLAMP(cy + (dy), 0, h - 1) * stride + CLAMP(cx + (dx), 0, w - 1)]
    *r = AT(red[t][0], red[t][1]);
    *b = AT(blue[t][0], blue[t][1]);
    *g = (AT(1 - red[t][0], red[t][1]) + AT(red[t][0], 1 - red[t][1])) / 2;
#undef AT
}

void Bayer2DIB(int type, u8 *bayer, int bayerStride, u8 *dib, int dibStride, int w, int h, char cuda)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int b, g, r;
            bayer_cell(type, bayer, bayerStride, w, h, x, y, &b, &g, &r);
            u8 *d = dib + y * dibStride + x * 3;
            d[0] = b; d[1] = g; d[2] = r;
        }
}

void Bayer2Gray(int type, int channel, u8 *bayer, int bayerStride, u8 *gray, int grayStride, int w, int h, char cuda)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int b, g, r;
            bayer_cell(type, bayer, bayerStride, w, h, x, y, &b, &g, &r);
            gray[y * grayStride + x] = channel_value(channel, b, g, r);
        }
}

void DIB2Gray(int channel, u8 *dib, u8 *gray, int w, int grayStride, int h, char cuda)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            u8 *p = dib + y * DIBSTRIDE(w) + x * 3;
            gray[y * grayStride + x] = channel_value(channel, p[0], p[1], p[2]);
        }
}

float PrebuildCudaEnv(void) { return 0; }

void Validate(void) {}

void getOutBox(u8 *gray, int w, int stride, int h, int thresh, float *center, float *angle, float *wh)
{
    int x0 = w, y0 = h, x1 = -1, y1 = -1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            if (gray[y * stride + x] > thresh)
            {
                if (x < x0) x0 = x;
                if (x > x1) x1 = x;
                if (y < y0) y0 = y;
                if (y > y1) y1 = y;
            }
    *angle = 0;
    if (x1 < 0)
    {
        center[0] = center[1] = wh[0] = wh[1] = 0;
        return;
    }
    wh[0] = x1 - x0 + 1;
    wh[1] = y1 - y0 + 1;
    center[0] = x0 + wh[0] / 2;
    center[1] = y0 + wh[1] / 2;
}

/* Normalised cross-correlation search of the template over the source, clipped to [0, 1]. */
static float find_mark(u8 *src, int w, int ss, int h, u8 *tmpl, int tw, int ts, int th, float *pos, int acc)
{
    int step = acc > 1 ? acc : 1;
    double tsum = 0, tsq = 0, n = (double)tw * th, best = 0;
    pos[0] = tw / 2.0f;
    pos[1] = th / 2.0f;
    if (tw > w || th > h || n < 1)
        return 0;
    for (int y = 0; y < th; y++)
        for (int x = 0; x < tw; x++)
        {
            tsum += tmpl[y * ts + x];
            tsq += (double)tmpl[y * ts + x] * tmpl[y * ts + x];
        }
    double tvar = tsq - tsum * tsum / n;
    for (int oy = 0; oy + th <= h; oy += step)
        for (int ox = 0; ox + tw <= w; ox += step)
        {
            double s = 0, sq = 0, st = 0;
            for (int y = 0; y < th; y++)
                for (int x = 0; x < tw; x++)
                {
                    double v = src[(oy + y) * ss + ox + x];
                    s += v;
                    sq += v * v;
                    st += v * tmpl[y * ts + x];
                }
            double svar = sq - s * s / n;
            double score = (svar > 0 && tvar > 0) ? (st - s * tsum / n) / sqrt(svar * tvar) : 0;
            if (score > best)
            {
                best = score;
                pos[0] = ox + tw / 2.0f;
                pos[1] = oy + th / 2.0f;
            }
        }
    return (float)CLAMP(best, 0.0, 1.0);
}

float findMark(u8 *s, int w, int ss, int h, u8 *t, int tw, int ts, int th, float *pos, int acc) { return find_mark(s, w, ss, h, t, tw, ts, th, pos, acc); }
float findMarkDetail(u8 *s, int w, int ss, int h, u8 *t, int tw, int ts, int th, float *pos, int acc) { return find_mark(s, w, ss, h, t, tw, ts, th, pos, acc); }
float findMarkDetailTemplateHaveMask(u8 *s, int w, int ss, int h, u8 *t, int tw, int ts, int th, float *pos, int acc) { return find_mark(s, w, ss, h, t, tw, ts, th, pos, acc); }

/* Each destination pixel takes the mean of the four corner pixels of its scale x scale block; bpp 1 or 3, toGray folds BGR to grey. */
static void scale_small(u8 *dst, int wd, int sd, int hd, u8 *src, int ws, int ssrc, int hs, int scale, int bpp, int toGray)
{
    for (int y = 0; y < hd && (y + 1) * scale <= hs; y++)
        for (int x = 0; x < wd && (x + 1) * scale <= ws; x++)
        {
            int sum[3] = {0, 0, 0};
            for (int k = 0; k < 4; k++)
            {
                u8 *p = src + (y * scale + (k / 2) * (scale - 1)) * ssrc + (x * scale + (k % 2) * (scale - 1)) * bpp;
                for (int c = 0; c < bpp; c++)
                    sum[c] += p[c];
            }
            if (toGray)
                dst[y * sd + x] = (sum[0] + sum[1] + sum[2]) / 12;
            else
                for (int c = 0; c < bpp; c++)
                    dst[y * sd + x * bpp + c] = sum[c] / 4;
        }
}

void scaleSmallNearestGray(u8 *dst, int wd, int sd, int hd, u8 *src, int ws, int ss, int hs, int scale) { scale_small(dst, wd, sd, hd, src, ws, ss, hs, scale, 1, 0); }
void scaleSmallNearestDIB2Gray(u8 *dst, int wd, int sd, int hd, u8 *src, int ws, int ss, int hs, int scale) { scale_small(dst, wd, sd, hd, src, ws, ss, hs, scale, 3, 1); }
void scaleSmallNearestDIB(u8 *dst, int wd, int sd, int hd, u8 *src, int ws, int ss, int hs, int scale) { scale_small(dst, wd, sd, hd, src, ws, ss, hs, scale, 3, 0); }

void negGray(u8 *gray, int w, int stride, int h)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            gray[y * stride + x] = 255 - gray[y * stride + x];
}

void flip(u8 *gray, int w, int stride, int h, char horizontal)
{
    if (horizontal)
    {
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w / 2; x++)
            {
                u8 t = gray[y * stride + x];
                gray[y * stride + x] = gray[y * stride + w - 1 - x];
                gray[y * stride + w - 1 - x] = t;
            }
        return;
    }
    u8 *row = malloc(w);
    for (int y = 0; y < h / 2; y++)
    {
        memcpy(row, gray + y * stride, w);
        memcpy(gray + y * stride, gray + (h - 1 - y) * stride, w);
        memcpy(gray + (h - 1 - y) * stride, row, w);
    }
    free(row);
}

/* Rows of the destination take the source rows, each column x moved down by round(lift*x/width). */
static void skew_vertical(u8 *src, int ws, int ss, int hs, int startSrc, int rows, float lift, u8 *dst, int sd, int hd, int startDst, int bpp)
{
    for (int r = 0; r < rows && startDst + r < hd; r++)
        for (int x = 0; x < ws; x++)
        {
            int sy = startSrc + r - (int)lround(lift * x / ws);
            for (int c = 0; c < bpp; c++)
                dst[(startDst + r) * sd + x * bpp + c] = (sy < 0 || sy >= hs) ? 0 : src[sy * ss + x * bpp + c];
        }
}

void skewVerticalGray(u8 *src, int ws, int ss, int hs, int startSrc, int rows, float lift, u8 *dst, int wd, int sd, int hd, int startDst, char cuda) { skew_vertical(src, ws, ss, hs, startSrc, rows, lift, dst, sd, hd, startDst, 1); }
void skewVerticalDIB(u8 *src, int ws, int ss, int hs, int startSrc, int rows, float lift, u8 *dst, int wd, int sd, int hd, int startDst, char cuda) { skew_vertical(src, ws, ss, hs, startSrc, rows, lift, dst, sd, hd, startDst, 3); }

void Gray8ToBGRA(u8 *gray, u8 *bgra, int w, int strideGray, int h)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            u8 *d = bgra + (y * w + x) * 4;
            d[0] = d[1] = d[2] = gray[y * strideGray + x];
            d[3] = 255;
        }
}

/* One 3x3 minimum (dilate = 0) or maximum (dilate = 1) pass, in place. */
static void morph(u8 *img, int w, int stride, int h, int dilate)
{
    u8 *copy = malloc((size_t)stride * h);
    memcpy(copy, img, (size_t)stride * h);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int v = copy[y * stride + x];
            for (int ny = y - 1; ny <= y + 1; ny++)
                for (int nx = x - 1; nx <= x + 1; nx++)
                    if (nx >= 0 && ny >= 0 && nx < w && ny < h)
                    {
                        int n = copy[ny * stride + nx];
                        if (dilate ? n > v : n < v) v = n;
                    }
            img[y * stride + x] = v;
        }
    free(copy);
}

void erode(u8 *mono, int w, int stride, int h, int times)
{
    for (int i = 0; i < times; i++) morph(mono, w, stride, h, 0);
}

void expand(u8 *mono, int w, int stride, int h, int times)
{
    for (int i = 0; i < times; i++) morph(mono, w, stride, h, 1);
}

void cutCornor(u8 *mono, int w, int stride, int h, int convex, int concave)
{
    erode(mono, w, stride, h, convex);
    expand(mono, w, stride, h, convex);
    expand(mono, w, stride, h, concave);
    erode(mono, w, stride, h, concave);
}

char isBlank(u8 *dib, int w, int stride, int h, int thresh)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w * 3; x++)
            if (dib[y * stride + x] > thresh)
                return 0;
    return 1;
}

int graspVertBlackLine(u8 *img, int w, int stride, int h, int lineWidth, float *pos, int len)
{
    int count = 0, start = -1;
    for (int x = 0; x <= w && count < len; x++)
    {
        long sum = 0;
        for (int y = 0; x < w && y < h; y++)
            sum += img[y * stride + x];
        int dark = x < w && h > 0 && sum < 128L * h;
        if (dark && start < 0)
            start = x;
        if (!dark && start >= 0)
        {
            if (x - start >= lineWidth)
                pos[count++] = (start + x - 1) / 2.0f;
            start = -1;
        }
    }
    return count;
}

void removeVerLine(u8 *mono, int w, int stride, int h)
{
    for (int x = 0; x < w; x++)
    {
        int y = 0;
        while (y < h && mono[y * stride + x] == 255)
            y++;
        if (y == h)
            for (y = 0; y < h; y++)
                mono[y * stride + x] = 0;
    }
}

/* The grey values below which 5% and 95% of the pixels lie. */
static void percentiles(u8 *gray, int w, int stride, int h, int *dark, int *bright)
{
    long hist[256] = {0}, n = (long)w * h, acc = 0;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            hist[gray[y * stride + x]]++;
    *dark = *bright = -1;
    for (int v = 0; v < 256; v++)
    {
        acc += hist[v];
        if (*dark < 0 && acc * 100 >= n * 5) *dark = v;
        if (*bright < 0 && acc * 100 >= n * 95) *bright = v;
    }
    if (*dark < 0) *dark = 0;
    if (*bright < 0) *bright = 0;
}

void getBrightDark(u8 *gray, int w, int stride, int h, int *darkness, int *brightness)
{
    percentiles(gray, w, stride, h, darkness, brightness);
}

void fitBrightness(u8 *gray, int w, int stride, int h, int darkness, int brightness, int maxAdjust)
{
    int d0, b0;
    percentiles(gray, w, stride, h, &d0, &b0);
    int d1 = d0 + CLAMP(darkness - d0, -maxAdjust, maxAdjust), b1 = b0 + CLAMP(brightness - b0, -maxAdjust, maxAdjust);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            int v = gray[y * stride + x];
            double m = b0 > d0 ? d1 + (v - d0) * (double)(b1 - d1) / (b0 - d0) : v + d1 - d0;
            gray[y * stride + x] = (u8)CLAMP(lround(m), 0, 255);
        }
}

void monolize(u8 *gray, int w, int stride, int h)
{
    double sum = 0;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            sum += gray[y * stride + x];
    double mean = w * h > 0 ? sum / ((double)w * h) : 0;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            gray[y * stride + x] = gray[y * stride + x] > mean ? 255 : 0;
}

/*
 * Pearson correlation of the sample grey inside its foreground box, shrunk by scale (block
 * means), against the thumbnail inside box, resampled to that size; the best of the four right
 * angles, in [0, 0.9999]. 1 tells the caller of an error.
 */
float getMatchCoef(u8 *sample, int w, int stride, int h, u8 *thumb, int tw, int ts, int th, int *box, float angle, int scale, int step)
{
    int x0 = w, y0 = h, x1 = -1, y1 = -1;
    if (scale < 1) scale = 1;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            if (sample[y * stride + x] > 127)
            {
                if (x < x0) x0 = x;
                if (x > x1) x1 = x;
                if (y < y0) y0 = y;
                if (y > y1) y1 = y;
            }
    int bw = (x1 - x0 + 1) / scale, bh = (y1 - y0 + 1) / scale;
    if (x1 < 0 || bw < 2 || bh < 2 || box[2] < 1 || box[3] < 1)
        return 1;
    double *cells = malloc(sizeof(double) * bw * bh), best = 0;
    for (int j = 0; j < bh; j++)
        for (int i = 0; i < bw; i++)
        {
            long sum = 0;
            for (int y = 0; y < scale; y++)
                for (int x = 0; x < scale; x++)
                    sum += sample[(y0 + j * scale + y) * stride + x0 + i * scale + x];
            cells[j * bw + i] = (double)sum / (scale * scale);
        }
    for (int k = 0; k < 4; k++)
    {
        double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0, n = (double)bw * bh;
        for (int j = 0; j < bh; j++)
            for (int i = 0; i < bw; i++)
            {
                double u = (i + 0.5) / bw, v = (j + 0.5) / bh, ru = k == 0 ? u : k == 1 ? v : k == 2 ? 1 - u : 1 - v, rv = k == 0 ? v : k == 1 ? 1 - u : k == 2 ? 1 - v : u;
                int tx = CLAMP(box[0] + (int)(ru * box[2]), 0, tw - 1), ty = CLAMP(box[1] + (int)(rv * box[3]), 0, th - 1);
                double a = cells[j * bw + i], b = thumb[ty * ts + tx];
                sa += a; sb += b; saa += a * a; sbb += b * b; sab += a * b;
            }
        double va = saa - sa * sa / n, vb = sbb - sb * sb / n;
        if (va > 0 && vb > 0 && (sab - sa * sb / n) / sqrt(va * vb) > best)
            best = (sab - sa * sb / n) / sqrt(va * vb);
    }
    free(cells);
    return (float)CLAMP(best, 0.0, 0.9999);
}

/*
 * Share of the compared pixels on which the sample grey, cropped at its box and angle and
 * resampled to the reference box, agrees with the reference (255 = copper, 1 = background,
 * 0 = not compared). The box and the angle are left as they are.
 */
float adjustOutBoxOfSample(u8 *sample, int w, int stride, int h, int *box, float *angle, u8 *ref, int rw, int rs, int rh, int *refBox, float refAngle, int promotePrecise, int margin, char cuda)
{
    long agree = 0, compared = 0;
    double a = *angle / 180.0 * M_PI, ra = refAngle / 180.0 * M_PI, fx = (double)box[2] / refBox[2], fy = (double)box[3] / refBox[3];
    double cx = box[0] + box[2] / 2.0, cy = box[1] + box[3] / 2.0, rcx = refBox[0] + refBox[2] / 2.0, rcy = refBox[1] + refBox[3] / 2.0;
    for (int y = 0; y < refBox[3]; y++)
        for (int x = 0; x < refBox[2]; x++)
        {
            double dx = x + 0.5 - refBox[2] / 2.0, dy = y + 0.5 - refBox[3] / 2.0;
            int px = (int)floor(rcx + cos(ra) * dx - sin(ra) * dy), py = (int)floor(rcy + sin(ra) * dx + cos(ra) * dy);
            if (px < 0 || py < 0 || px >= rw || py >= rh || ref[py * rs + px] == 0)
                continue;
            int sx = (int)floor(cx + cos(a) * dx * fx - sin(a) * dy * fy), sy = (int)floor(cy + sin(a) * dx * fx + cos(a) * dy * fy);
            int copper = sx >= 0 && sy >= 0 && sx < w && sy < h && sample[sy * stride + sx] > 127;
            compared++;
            if (copper == (ref[py * rs + px] == 255))
                agree++;
        }
    return compared ? (float)agree / compared : 0;
}
