/*
 * Stand-in for the recorder's native storage library DataStoreVC.dll, which can't be had here.
 * Built as libDataStoreVC.so, it exports the entry points that CPenData.cs and DataStore.cs import
 * and keeps what it stores in plain files: a folder per day (yyyymmdd) under the encode path, one
 * file per channel inside (TagNNN.dat), holding (time, value) records in time order. Times are
 * ticks of 100 ns since 1601-01-01, strings come as UTF-16 and C# bool as a 4-byte int.
 * It is no engine: no compression and no blocks beyond these files.
 */
#include <dirent.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MAX_PENS 256
#define BUF_ROOM 36000			/* samples a channel's buffer holds before FreeBufCnt says full */
#define TICKS_PER_DAY 864000000000ULL
#define PATH_LEN 4096

typedef struct { uint64_t t; double v; } Rec;
typedef struct { int used, len, cap; Rec *buf; } Pen;
typedef struct { Rec *r; int n; } Recs;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static char g_enc[PATH_LEN], g_dec[PATH_LEN];
static Pen g_pens[MAX_PENS];
static uint64_t g_clock;		/* time of the last sample encoded, or as SetTime moved it */

/* ---- paths and days ---- */

/* UTF-16 to UTF-8, with backslashes as folder separators */
static void path_of(const uint16_t *w, char *out)
{
	size_t n = 0;
	for (; w && *w && n + 4 < PATH_LEN; w++) {
		uint32_t c = *w;
		if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
		if (c == '\\') c = '/';
		if (c < 0x80) out[n++] = (char)c;
		else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
		else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
	}
	out[n] = 0;
}

static int leap(int y) { return (y % 4 == 0 && y % 100 != 0) || y % 400 == 0; }
static int month_days(int y, int m) { static const int d[] = {31,28,31,30,31,30,31,31,30,31,30,31}; return d[m] + (m == 1 && leap(y)); }

/* day number (days since 1601-01-01) to a folder name yyyymmdd */
static void day_name(long d, char *s)
{
	int y = 1601, m = 0;
	while (d >= 365 + leap(y)) d -= 365 + leap(y++);
	while (d >= month_days(y, m)) d -= month_days(y, m++);
	sprintf(s, "%04d%02d%02d", y, m + 1, (int)d + 1);
}

/* folder name yyyymmdd to its day number, -1 for any other name */
static long day_parse(const char *s)
{
	int i, y, m, d;
	long n = 0;
	for (i = 0; i < 8; i++) if (s[i] < '0' || s[i] > '9') return -1;
	if (s[8]) return -1;
	sscanf(s, "%4d%2d%2d", &y, &m, &d);
	if (y < 1601 || m < 1 || m > 12 || d < 1 || d > month_days(y, m - 1)) return -1;
	for (i = 1601; i < y; i++) n += 365 + leap(i);
	for (i = 0; i < m - 1; i++) n += month_days(y, i);
	return n + d - 1;
}

static long day_of(uint64_t t) { return (long)(t / TICKS_PER_DAY); }

static void pen_file(char *out, const char *root, long day, int tag)
{
	char dn[16];
	day_name(day, dn);
	snprintf(out, PATH_LEN, "%s/%s/Tag%03d.dat", root, dn, tag);
}

/* the folder that holds path */
static void parent_of(char *out, const char *path)
{
	snprintf(out, PATH_LEN, "%s", path);
	*strrchr(out, '/') = 0;
}

static int cmp_long(const void *a, const void *b) { long x = *(const long *)a, y = *(const long *)b; return (x > y) - (x < y); }
static int cmp_rec(const void *a, const void *b) { uint64_t x = ((const Rec *)a)->t, y = ((const Rec *)b)->t; return (x > y) - (x < y); }

/* the day folders under root, sorted; the caller frees the list */
static long *list_days(const char *root, int *count)
{
	DIR *dir = opendir(root);
	struct dirent *e;
	long *days = NULL, d;
	int n = 0;
	while (dir && (e = readdir(dir))) {
		if ((d = day_parse(e->d_name)) < 0) continue;
		days = realloc(days, (n + 1) * sizeof(long));
		days[n++] = d;
	}
	if (dir) closedir(dir);
	qsort(days, n, sizeof(long), cmp_long);
	*count = n;
	return days;
}

static void remove_day(const char *root, long day)
{
	char p[PATH_LEN], f[PATH_LEN], dn[16];
	DIR *dir;
	struct dirent *e;
	day_name(day, dn);
	snprintf(p, PATH_LEN, "%s/%s", root, dn);
	if ((dir = opendir(p))) {
		while ((e = readdir(dir))) {
			if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
			snprintf(f, PATH_LEN, "%s/%s", p, e->d_name);
			unlink(f);
		}
		closedir(dir);
	}
	rmdir(p);
}

static void mkdirs(const char *path)
{
	char p[PATH_LEN], *s;
	snprintf(p, PATH_LEN, "%s", path);
	for (s = p + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(p, 0777); *s = '/'; }
	mkdir(p, 0777);
}

/* ---- records ---- */

static void read_file(const char *file, Recs *rs)
{
	FILE *f = fopen(file, "rb");
	long size;
	if (!f) return;
	fseek(f, 0, SEEK_END);
	size = ftell(f) / (long)sizeof(Rec);
	fseek(f, 0, SEEK_SET);
	rs->r = realloc(rs->r, (rs->n + size + 1) * sizeof(Rec));
	rs->n += (int)fread(rs->r + rs->n, sizeof(Rec), size, f);
	fclose(f);
}

static int write_file(const char *file, const Rec *r, int n, const char *mode)
{
	FILE *f = fopen(file, mode);
	if (!f) return 0;
	fwrite(r, sizeof(Rec), n, f);
	return fclose(f) == 0;
}

/* all that channel tag holds under root, in time order */
static Recs load(const char *root, int tag)
{
	Recs rs = { NULL, 0 };
	char f[PATH_LEN];
	int i, n;
	long *days = list_days(root, &n);
	for (i = 0; i < n; i++) {
		pen_file(f, root, days[i], tag);
		read_file(f, &rs);
	}
	free(days);
	return rs;
}

static Pen *pen_at(int tag) { return tag >= 0 && tag < MAX_PENS && g_pens[tag].used ? &g_pens[tag] : NULL; }

/* writes what channel tag has buffered into its day files */
static void flush_pen(int tag)
{
	Pen *p = pen_at(tag);
	char f[PATH_LEN], dn[PATH_LEN];
	int i = 0, j;
	if (!p) return;
	while (i < p->len) {
		long day = day_of(p->buf[i].t);
		for (j = i; j < p->len && day_of(p->buf[j].t) == day; j++) ;
		pen_file(f, g_enc, day, tag);
		parent_of(dn, f);
		mkdirs(dn);
		write_file(f, p->buf + i, j - i, "ab");
		i = j;
	}
	p->len = 0;
}

static void flush_all(void)
{
	int i;
	for (i = 0; i < MAX_PENS; i++) flush_pen(i);
}

static int longest_buf(void)
{
	int i, n = 0;
	for (i = 0; i < MAX_PENS; i++) if (g_pens[i].used && g_pens[i].len > n) n = g_pens[i].len;
	return n;
}

static void pen_setup(int tag)
{
	if (tag >= 0 && tag < MAX_PENS) g_pens[tag].used = 1;
}

/* ---- set-up and encoding ---- */

#define LOCKED(...) do { pthread_mutex_lock(&g_lock); __VA_ARGS__; pthread_mutex_unlock(&g_lock); } while (0)

static void drop_pens(void)
{
	int i;
	for (i = 0; i < MAX_PENS; i++) { free(g_pens[i].buf); memset(&g_pens[i], 0, sizeof(Pen)); }
	g_clock = 0;
}

void DataStore_Init(const uint16_t *path, const uint16_t *extPath, int num, double *pv, int realtime, int dailyFile)
{
	LOCKED(path_of(path, g_enc); strcpy(g_dec, g_enc); drop_pens());
}

void DeleteDataStore(void) { LOCKED(flush_all(); drop_pens()); }

void DataStore_Pen_Init(int tag, int type, int dataByte, int trigger, double tolVal, int speed, int fastMode, int method, int decimal)
{
	LOCKED(pen_setup(tag));
}

void DataStore_Pen_Reset(int tag, int type, int dataByte, int trigger, double tolVal, int speed, int fastMode, int method, int decimal)
{
	LOCKED(pen_setup(tag));
}

int DataStore_Encode(uint64_t time, const double *pv, int pause)
{
	int i, n;
	pthread_mutex_lock(&g_lock);
	if (!pause) {
		for (i = 0; i < MAX_PENS; i++) {
			Pen *p = &g_pens[i];
			if (!p->used) continue;
			if (p->len == p->cap) p->buf = realloc(p->buf, (p->cap = p->cap * 2 + 64) * sizeof(Rec));
			p->buf[p->len].t = time;
			p->buf[p->len++].v = pv[i];
		}
		g_clock = time;
	}
	n = longest_buf();
	pthread_mutex_unlock(&g_lock);
	return n;
}

int DataStore_SetTime(uint64_t time)
{
	int n;
	LOCKED(g_clock = time; n = longest_buf());
	return n;
}

void DataStore_DummyPen_StoreData(int swBuf, uint64_t *time) { LOCKED(*time = g_clock); }
/* the dummy pen keeps only the clock, so it has no buffer to switch */
void DataStore_DummyPen_SwitchBuf(void) { }

int DataStore_FreeBufCnt(void)
{
	int n;
	LOCKED(n = BUF_ROOM - longest_buf());
	return n < 0 ? 0 : n;
}

void DataStore_ClearTempBlockData(void)
{
	int i;
	LOCKED(for (i = 0; i < MAX_PENS; i++) g_pens[i].len = 0);
}

/* ---- storing what is buffered ---- */

void DataStore_Pen_SwitchBuf(int tag) { LOCKED(flush_pen(tag)); }
void DataStore_Pen_StoreData(int tag, int swBuf) { LOCKED(flush_pen(tag)); }
void DataStore_Pen_Idle_StoreData(int tag) { LOCKED(flush_pen(tag)); }
void DataStore_SwitchAllBuf(void) { LOCKED(flush_all()); }
void DataStore_FixAllPenData(int newBlock) { LOCKED(flush_all()); }
void DataStore_FixAllPen_NoSwitchBuf(int terminate) { LOCKED(flush_all()); }
void DataStore_FixAllPenDataForDump(void) { LOCKED(flush_all()); }
void DataStore_CloseAllPens(void) { LOCKED(flush_all()); }

/* step 0 closes the files before a dump moves them; the files are opened per write, so the
   other steps find nothing open */
void DataStore_DumpProc(int step, const uint16_t *movePath, int clear)
{
	if (step == 0) LOCKED(flush_all());
}

void DataStore_ChangeEncodePath(const uint16_t *path)
{
	LOCKED(flush_all(); path_of(path, g_enc); strcpy(g_dec, g_enc));
}

void DataStore_ChangeDecodePath(const uint16_t *path) { LOCKED(path_of(path, g_dec)); }

/* ---- reading from the decode path ---- */

void DataStore_Pen_GetTimeRange(int tag, uint64_t *st, uint64_t *et)
{
	Recs rs;
	LOCKED(rs = load(g_dec, tag));
	if (rs.n) { *st = rs.r[0].t; *et = rs.r[rs.n - 1].t; }
	free(rs.r);
}

void DataStore_Pen_GetStartTime(int tag, uint64_t *time)
{
	uint64_t et = 0;
	DataStore_Pen_GetTimeRange(tag, time, &et);
}

void DataStore_Pen_GetEndTime(int tag, uint64_t *time)
{
	uint64_t st = 0;
	DataStore_Pen_GetTimeRange(tag, &st, time);
}

/* the first (end 0) or last (end 1) time stored over all channels */
static void store_time(uint64_t *time, int end)
{
	int i, found = 0;
	uint64_t best = 0;
	pthread_mutex_lock(&g_lock);
	for (i = 0; i < MAX_PENS; i++) {
		Recs rs;
		if (!g_pens[i].used) continue;
		rs = load(g_dec, i);
		if (rs.n) {
			uint64_t t = end ? rs.r[rs.n - 1].t : rs.r[0].t;
			if (!found || (end ? t > best : t < best)) best = t;
			found = 1;
		}
		free(rs.r);
	}
	pthread_mutex_unlock(&g_lock);
	if (found) *time = best;
}

void DataStore_GetStartTime(uint64_t *time) { store_time(time, 0); }
void DataStore_GetEndTime(uint64_t *time) { store_time(time, 1); }

int DataStore_Pen_GetCountOfRawData(int tag, uint64_t st, uint64_t et)
{
	Recs rs;
	int i, n = 0;
	LOCKED(rs = load(g_dec, tag));
	for (i = 0; i < rs.n; i++) if (rs.r[i].t >= st && rs.r[i].t <= et) n++;
	free(rs.r);
	return n;
}

/* up to range samples from st on; gives back the last one's time, st where there is none */
uint64_t DataStore_Pen_ExtractRawData(int tag, uint64_t st, double *data, uint64_t *times, int range)
{
	Recs rs;
	int i, n = 0;
	uint64_t last = st;
	LOCKED(rs = load(g_dec, tag));
	for (i = 0; i < rs.n && n < range; i++) {
		if (rs.r[i].t < st) continue;
		data[n] = rs.r[i].v;
		times[n++] = last = rs.r[i].t;
	}
	free(rs.r);
	return last;
}

/* buf[k]: the value stored in [st + k*zoom, st + (k+1)*zoom), NaN where there is none */
void DataStore_Pen_Decode(int tag, uint64_t st, double *buf, int range, int64_t zoom, int checkSum)
{
	Recs rs;
	int i;
	if (zoom < 1) zoom = 1;
	for (i = 0; i < range; i++) buf[i] = NAN;
	LOCKED(rs = load(g_dec, tag));
	for (i = 0; i < rs.n; i++) {
		uint64_t k;
		if (rs.r[i].t < st) continue;
		k = (rs.r[i].t - st) / (uint64_t)zoom;
		if (k < (uint64_t)range) buf[k] = rs.r[i].v;
	}
	free(rs.r);
}

/* ---- linking, clearing and trimming ---- */

/* src merged into dest, one record a time; 0 where dest can't be written */
static int merge_into(const char *src, const char *dest)
{
	Recs rs = { NULL, 0 };
	char dir[PATH_LEN];
	int i, n = 0, ok;
	parent_of(dir, dest);
	mkdir(dir, 0777);
	read_file(dest, &rs);
	read_file(src, &rs);
	qsort(rs.r, rs.n, sizeof(Rec), cmp_rec);
	for (i = 0; i < rs.n; i++)
		if (!n || rs.r[i].t != rs.r[n - 1].t) rs.r[n++] = rs.r[i];
	ok = write_file(dest, rs.r, n, "wb");
	free(rs.r);
	return ok;
}

int DataStore_Pen_LinkData(int tag, const uint16_t *srcDir, const uint16_t *destDir, int type, int days, uint64_t et, int clear, int isAuto)
{
	char src[PATH_LEN], dest[PATH_LEN], sf[PATH_LEN], df[PATH_LEN], dn[PATH_LEN];
	int i, n, ok = 1;
	long *list;
	pthread_mutex_lock(&g_lock);
	path_of(srcDir, src);
	path_of(destDir, dest);
	list = list_days(src, &n);
	for (i = 0; i < n; i++) {
		int copied;
		/* days > 0: only et's day; days 0: every day up to et's */
		if (days > 0 ? list[i] != day_of(et) : list[i] > day_of(et)) continue;
		pen_file(sf, src, list[i], tag);
		if (access(sf, F_OK) != 0) continue;
		pen_file(df, dest, list[i], tag);
		copied = merge_into(sf, df);
		if (!copied) ok = 0;
		if (clear && (copied || isAuto)) {
			unlink(sf);
			parent_of(dn, sf);
			rmdir(dn);		/* once the day's last channel has gone */
		}
	}
	free(list);
	pthread_mutex_unlock(&g_lock);
	return ok;
}

/* the day folders from st's day to et's day, all of them when both are 0 */
void DataStore_ClearPeriod(const uint16_t *srcDir, uint64_t st, uint64_t et)
{
	char src[PATH_LEN];
	int i, n;
	long *list;
	pthread_mutex_lock(&g_lock);
	path_of(srcDir, src);
	list = list_days(src, &n);
	for (i = 0; i < n; i++)
		if ((st == 0 && et == 0) || (list[i] >= day_of(st) && list[i] <= day_of(et)))
			remove_day(src, list[i]);
	free(list);
	pthread_mutex_unlock(&g_lock);
}

/* deletes what was stored before st */
void DataStore_TrimData(uint64_t st)
{
	char f[PATH_LEN];
	int i, n, tag;
	long *list;
	pthread_mutex_lock(&g_lock);
	list = list_days(g_enc, &n);
	for (i = 0; i < n && list[i] <= day_of(st); i++) {
		if (list[i] < day_of(st)) { remove_day(g_enc, list[i]); continue; }
		for (tag = 0; tag < MAX_PENS; tag++) {
			Recs rs = { NULL, 0 };
			int k = 0, m = 0;
			pen_file(f, g_enc, list[i], tag);
			read_file(f, &rs);
			if (!rs.n) { free(rs.r); continue; }
			for (k = 0; k < rs.n; k++) if (rs.r[k].t >= st) rs.r[m++] = rs.r[k];
			write_file(f, rs.r, m, "wb");
			free(rs.r);
		}
	}
	free(list);
	pthread_mutex_unlock(&g_lock);
}

void ClearFileData(const uint16_t *fileName)
{
	char f[PATH_LEN];
	FILE *fp;
	path_of(fileName, f);
	LOCKED(if ((fp = fopen(f, "wb"))) fclose(fp));
}
