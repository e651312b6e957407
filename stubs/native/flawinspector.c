/*
 * Stand-in for the native FlawInspector library (FlawInspector.dll, built here as
 * libFlawInspector.so). The product's inspection engine is not rebuilt: findSuspectedFlaws places
 * the sample by normalised correlation and groups the copper (> 127) that differs from the CAD,
 * and inspect types each suspect as a line gap (线路缺口_像素, 201) or residual copper (残铜, 5)
 * by counting pixels against params[2] and params[8], taking a pixel of the colour sample as copper
 * when it matches one of the layer's colours. Left out: CUDA, sub-pixel placement, the line, pad,
 * hole, drill and ring rules and weak-edge removal.
 */
#include <math.h>
#include <stdlib.h>
#include <string.h>

typedef unsigned char u8;

const char *getBuildTime(void) { return __DATE__ " " __TIME__; }

float PrebuildCudaEnv(void) { return 0; }

/* Pixel of a gray image at the source place of output pixel (x, y) of a w x h crop turned by angle around (cx, cy). */
static double rotated_x(int x, int y, int w, int h, float cx, float angle)
{
    double a = angle / 180.0 * M_PI;
    return cx + cos(a) * (x - (w - 1) / 2.0) - sin(a) * (y - (h - 1) / 2.0);
}

static double rotated_y(int x, int y, int w, int h, float cy, float angle)
{
    double a = angle / 180.0 * M_PI;
    return cy + sin(a) * (x - (w - 1) / 2.0) + cos(a) * (y - (h - 1) / 2.0);
}

static int pixel(const u8 *g, int w, int stride, int h, int x, int y)
{
    return (x < 0 || y < 0 || x >= w || y >= h) ? 0 : g[y * stride + x];
}

void getSubGray(u8 *gray, int w, int stride, int h, u8 *sub, int ws, int ss, int hs, float cx, float cy, float angle, char cuda)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            double sx = rotated_x(x, y, ws, hs, cx, angle), sy = rotated_y(x, y, ws, hs, cy, angle);
            int x0 = (int)floor(sx), y0 = (int)floor(sy);
            double fx = sx - x0, fy = sy - y0;
            double v = (1 - fx) * (1 - fy) * pixel(gray, w, stride, h, x0, y0) + fx * (1 - fy) * pixel(gray, w, stride, h, x0 + 1, y0)
                     + (1 - fx) * fy * pixel(gray, w, stride, h, x0, y0 + 1) + fx * fy * pixel(gray, w, stride, h, x0 + 1, y0 + 1);
            sub[y * ss + x] = (u8)lround(v);
        }
}

void getSubGrayNearest(u8 *gray, int w, int stride, int h, u8 *sub, int ws, int ss, int hs, float cx, float cy, float angle)
{
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
            sub[y * ss + x] = pixel(gray, w, stride, h, (int)lround(rotated_x(x, y, ws, hs, cx, angle)), (int)lround(rotated_y(x, y, ws, hs, cy, angle)));
}

void copyGray(u8 *dst, int wd, int sd, int hd, u8 *src, int ws, int ss, int hs)
{
    for (int y = 0; y < hd && y < hs; y++)
        memcpy(dst + y * sd, src + y * ss, wd < ws ? wd : ws);
}

/* Even-odd test of (px, py) against the polygon of n vertices [x1, y1, ..., xn, yn]. */
static int in_polygon(const int *v, int n, double px, double py)
{
    int inside = 0;
    for (int i = 0, j = n - 1; i < n; j = i++)
        if ((v[2 * i + 1] > py) != (v[2 * j + 1] > py) &&
            px < (double)(v[2 * j] - v[2 * i]) * (py - v[2 * i + 1]) / (v[2 * j + 1] - v[2 * i + 1]) + v[2 * i])
            inside = !inside;
    return inside;
}

static int in_any(const int *verts, const int *counts, int num, double px, double py)
{
    for (int i = 0, offset = 0; i < num; offset += counts[i++])
        if (in_polygon(verts + 2 * offset, counts[i], px, py))
            return 1;
    return 0;
}

void getMaskGray(int w, int h, int *checkRois, int *checkCounts, int checkNum, int *maskAreas, int *maskCounts, int maskNum,
                 u8 *mask, int mw, int ms, int mh, float cx, float cy, float angle)
{
    for (int y = 0; y < mh; y++)
        for (int x = 0; x < mw; x++)
        {
            double px = rotated_x(x, y, mw, mh, cx, angle), py = rotated_y(x, y, mw, mh, cy, angle);
            int checked = checkNum > 0 ? in_any(checkRois, checkCounts, checkNum, px, py) : (px >= 0 && py >= 0 && px < w && py < h);
            mask[y * ms + x] = (checked && !in_any(maskAreas, maskCounts, maskNum, px, py)) ? 255 : 0;
        }
}

void skewDIB(u8 *dib, int w, int stride, int h, int lift, char cuda)
{
    u8 *column = malloc((size_t)h * 3);
    for (int x = 0; x < w; x++)
    {
        int shift = (int)lround((double)lift * x / w);
        for (int y = 0; y < h; y++)
            memcpy(column + y * 3, dib + y * stride + x * 3, 3);
        for (int y = 0; y < h; y++)
        {
            int sy = y - shift;
            if (sy < 0 || sy >= h) memset(dib + y * stride + x * 3, 0, 3);
            else memcpy(dib + y * stride + x * 3, column + sy * 3, 3);
        }
    }
    free(column);
}

void ZeroOutboundGray(u8 *gray, int w, int stride, int h, int cx, int cy, int bw, int bh, float angle, int blockX, int blockY, int blockW, int blockH)
{
    double a = angle / 180.0 * M_PI;
    for (int y = 0; y < h && y < blockH; y++)
        for (int x = 0; x < w && x < blockW; x++)
        {
            double gx = blockX + x - cx, gy = blockY + y - cy;
            double u = cos(a) * gx + sin(a) * gy, v = -sin(a) * gx + cos(a) * gy;
            if (fabs(u) > bw / 2.0 || fabs(v) > bh / 2.0)
                gray[y * stride + x] = 0;
        }
}

void Gray2MonoRemoveWeekEdge(u8 *gray, int w, int stride, int h, int thresh, int edgeExtendContrast)
{
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
            gray[y * stride + x] = gray[y * stride + x] > thresh ? 255 : 0;
}

/* Normalised correlation of the sample against the CAD window at (ox, oy). */
static double correlation(u8 *cad, int sc, u8 *sample, int ws, int ss, int hs, int ox, int oy)
{
    double sa = 0, sb = 0, saa = 0, sbb = 0, sab = 0, n = (double)ws * hs;
    for (int y = 0; y < hs; y++)
        for (int x = 0; x < ws; x++)
        {
            double a = sample[y * ss + x], b = cad[(oy + y) * sc + ox + x];
            sa += a; sb += b; saa += a * a; sbb += b * b; sab += a * b;
        }
    double va = saa - sa * sa / n, vb = sbb - sb * sb / n;
    return (va > 0 && vb > 0) ? (sab - sa * sb / n) / sqrt(va * vb) : 0;
}

int findSuspectedFlaws(u8 *cad, u8 *cadMask, int wc, int sc, int hc,
                       u8 *sample, u8 *sample2, u8 *sampleMask, int ws, int ss, int hs, int searchRange, int margin, float minMatch,
                       int *posInCad, float *match, int mergeRadius, int ignoreRadius, int maskExpandTimes,
                       char enableSelectedMask, int *buff, int len, int *subOffset, char noSearchAcc)
{
    int cx = (wc - ws) / 2, cy = (hc - hs) / 2, bestX = cx, bestY = cy, count = 0, radius = mergeRadius > 1 ? mergeRadius : 1;
    double best = -2;
    for (int dy = -searchRange; dy <= searchRange; dy++)
        for (int dx = -searchRange; dx <= searchRange; dx++)
        {
            int ox = cx + dx, oy = cy + dy;
            if (ox < 0 || oy < 0 || ox + ws > wc || oy + hs > hc)
                continue;
            double c = correlation(cad, sc, sample, ws, ss, hs, ox, oy);
            if (c > best)
            {
                best = c;
                bestX = ox;
                bestY = oy;
            }
        }
    posInCad[0] = bestX;
    posInCad[1] = bestY;
    subOffset[0] = bestX - cx;
    subOffset[1] = bestY - cy;
    *match = (float)(best < 0 ? 0 : best);
    if (*match < minMatch)
        return 0;

    /* 0 = same, 1 = missing copper, 2 = extra copper */
    u8 *diff = calloc((size_t)ws * hs, 1);
    int *stack = malloc(sizeof(int) * ws * hs);
    for (int y = margin; y < hs - margin; y++)
        for (int x = margin; x < ws - margin; x++)
        {
            if ((cadMask && !cadMask[(bestY + y) * sc + bestX + x]) || (sampleMask && !sampleMask[y * ss + x]))
                continue;
            int s = sample[y * ss + x] > 127, c = cad[(bestY + y) * sc + bestX + x] > 127;
            if (s != c)
                diff[y * ws + x] = s ? 2 : 1;
        }
    for (int i = 0; i < ws * hs && count < len / 6; i++)
    {
        if (diff[i] == 0 || diff[i] > 2)
            continue;
        /* Pixels of the same kind within the merge radius join one suspect. */
        int kind = diff[i], top = 0, pixels = 0;
        double sumX = 0, sumY = 0;
        stack[top++] = i;
        diff[i] = 3;
        while (top > 0)
        {
            int p = stack[--top], px = p % ws, py = p / ws;
            pixels++;
            sumX += px;
            sumY += py;
            for (int ny = py - radius; ny <= py + radius; ny++)
                for (int nx = px - radius; nx <= px + radius; nx++)
                    if (nx >= 0 && ny >= 0 && nx < ws && ny < hs && diff[ny * ws + nx] == kind)
                    {
                        diff[ny * ws + nx] = 3;
                        stack[top++] = ny * ws + nx;
                    }
        }
        int fx = (int)lround(sumX / pixels), fy = (int)lround(sumY / pixels), *e = buff + count++ * 6;
        e[0] = bestX + fx;
        e[1] = bestY + fy;
        e[2] = fx;
        e[3] = fy;
        e[4] = pixels < 100 ? pixels : 100;
        e[5] = kind == 2 ? 1 : 0;
    }
    free(stack);
    free(diff);
    return count;
}

/* Whether a BGR pixel is copper of one of num layer colours [ID, V1, V2, V3, err1, err2, err3]:
 * with one non-zero V its channel must lie above it, else each channel within its err of its V.
 * inspect gets the colours' byte count (7 a colour); the count of colours is the byte after them. */
static int is_copper(const u8 *p, const u8 *colors, int num)
{
    for (int i = 0; i < num; i++)
    {
        const u8 *c = colors + i * 7;
        int set = (c[1] > 0) + (c[2] > 0) + (c[3] > 0), k = c[1] ? 0 : c[2] ? 1 : 2;
        if (set == 1 ? p[k] > c[1 + k] : abs(p[0] - c[1]) <= c[4] && abs(p[1] - c[2]) <= c[5] && abs(p[2] - c[3]) <= c[6])
            return 1;
    }
    return 0;
}

int inspect(u8 *cad, u8 *cadMask, int wc, int sc, int hc, u8 *sample, int ws, int ss, int hs, int posX, int posY,
            u8 *layerColors, int layerNum, float *params, int paramLen, float *suspects, int suspectNum, int ignoreRadius, int maxLineWidth,
            int *buff, int len, int *subOffset, char disableBrokenShortAtHole, float *lineParams, int lineParamLen,
            int *cadBlockPos, int *drillInfo, int drillNum, int drillDetect, int edgeExtendContrast)
{
    int count = 0, r = ignoreRadius > 3 ? ignoreRadius : 3;
    for (int i = 0; i < suspectNum; i++)
    {
        int fx = (int)suspects[i * 5 + 2], fy = (int)suspects[i * 5 + 3], missing = 0, extra = 0;
        for (int y = fy - r; y <= fy + r; y++)
            for (int x = fx - r; x <= fx + r; x++)
            {
                if (x < 0 || y < 0 || x >= ws || y >= hs || posX + x >= wc || posY + y >= hc)
                    continue;
                int s = is_copper(sample + y * ss + x * 3, layerColors, layerColors[layerNum]), c = cad[(posY + y) * sc + posX + x] > 127;
                missing += c && !s;
                extra += s && !c;
            }
        int types[2] = {missing > params[2] ? 201 : 0, extra > params[8] ? 5 : 0}, values[2] = {missing, extra};
        for (int k = 0; k < 2 && count < len / 7; k++)
        {
            if (!types[k])
                continue;
            int *e = buff + count++ * 7;
            e[0] = types[k];
            e[1] = values[k] * 100;
            e[2] = (int)suspects[i * 5 + 0];
            e[3] = (int)suspects[i * 5 + 1];
            e[4] = fx;
            e[5] = fy;
            e[6] = (int)suspects[i * 5 + 4];
        }
    }
    return count;
}
