/*
 * mztape: the conversion engine of MZTapeLoad.
 * Reads a WAV recording (22050Hz, 8bit, mono) of a Sharp MZ cassette tape (PWM format) and
 * writes the file on it as MZT, or as a header (.hdr) and body (.dat).
 * Built as libmztape.so; the form calls LoadMzTape and GetMessageString (class MZTape).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const unsigned char *smp;
static long count, pos;
static int rev, thr, wt, bitSave, hold, prev;
static unsigned char hdr[128], body[65536];
/* the body's size: header bytes 0x12-0x13, low byte first */
#define BODY_SIZE (hdr[0x12] | hdr[0x13] << 8)

/* 1 high, -1 low, 0 silence */
static int level(long i)
{
	int v = rev ? 128 - smp[i] : smp[i] - 128;
	return v > thr ? 1 : v < -thr ? -1 : 0;
}

/* next bit: the level `wt` samples after the next rising edge; -1 when the samples run out */
static int bit(void)
{
	int v;
	while (pos < count && level(pos) >= 0) pos++;
	while (pos < count && level(pos) <= 0) pos++;
	pos += wt;
	if (pos >= count) return -1;
	v = level(pos);
	return prev = v ? v > 0 : bitSave ? prev : hold;
}

/* a 1 start bit, then 8 bits, most significant first */
static int byte(void)
{
	int b, i, v = 0;
	while ((b = bit()) == 0);
	for (i = 0; i < 8 && b >= 0; i++) {
		b = bit();
		v = v << 1 | b;
	}
	return b < 0 ? -1 : v;
}

/* at least `ones` 1s, at least `zeros` 0s, then a single 1 */
static int mark(int ones, int zeros)
{
	int o = 0, z = 0, b;
	while ((b = bit()) >= 0) {
		if (b) {
			if (o >= ones && z >= zeros) return 1;
			if (z) o = z = 0;
			o++;
		} else if (o >= ones) {
			z++;
		} else {
			o = 0;
		}
	}
	return 0;
}

/* one copy of a block: its bytes, a 16-bit count of their 1 bits (high byte first), a single 1 */
static int block(unsigned char *p, int len)
{
	int i, v, sum = 0, check = 0;
	for (i = 0; i < len + 2; i++) {
		if ((v = byte()) < 0) return 0;
		if (i < len) {
			p[i] = v;
			for (; v; v >>= 1) sum += v & 1;
		} else {
			check = check << 8 | v;
		}
	}
	bit();
	return (sum & 0xFFFF) == check;
}

static int decode(void)
{
	pos = 0;
	prev = 0;
	if (!mark(30, 30)) return 3;
	if (!block(hdr, 128) && !block(hdr, 128)) return 4;
	if (!mark(15, 15)) return 5;
	if (!block(body, BODY_SIZE) && !block(body, BODY_SIZE)) return 6;
	return 0;
}

/* writes a, then b, to the WAV's path with its extension replaced by ext */
static int save(const char *fileName, const char *ext, const void *a, int na, const void *b, int nb)
{
	char path[4096];
	char *dot;
	FILE *f;
	snprintf(path, sizeof(path) - 4, "%s", fileName);
	dot = strrchr(path, '.');
	if (dot && !strpbrk(dot, "/\\")) *dot = 0;
	strcat(path, ext);
	if (!(f = fopen(path, "wb"))) return 7;
	fwrite(a, 1, na, f);
	fwrite(b, 1, nb, f);
	return fclose(f) ? 7 : 0;
}

int LoadMzTape(const char *fileName, int autoMode, int reverse, int bitSaveMode, int datFile, int holdValue, int wait, int threshold)
{
	FILE *f;
	unsigned char *wav;
	long size, off, len;
	int fmt = 0, err, best = 0, i;

	if (!(f = fopen(fileName, "rb"))) return 1;
	fseek(f, 0, SEEK_END);
	size = ftell(f);
	rewind(f);
	wav = malloc(size + 1);
	size = fread(wav, 1, size, f);
	fclose(f);
	smp = NULL;
	if (size >= 12 && !memcmp(wav, "RIFF", 4) && !memcmp(wav + 8, "WAVE", 4)) {
		for (off = 12; off + 8 <= size; off += 8 + len + (len & 1)) {
			const unsigned char *c = wav + off;
			len = c[4] | c[5] << 8 | c[6] << 16 | (long)c[7] << 24;
			if (len > size - off - 8) len = size - off - 8;
			if (!memcmp(c, "fmt ", 4) && len >= 16)
				fmt = (c[8] | c[9] << 8) == 1 && (c[10] | c[11] << 8) == 1
					&& (c[12] | c[13] << 8 | c[14] << 16 | (long)c[15] << 24) == 22050
					&& (c[22] | c[23] << 8) == 8;
			else if (!memcmp(c, "data", 4)) {
				smp = c + 8;
				count = len;
			}
		}
	}
	if (!fmt || !smp) {
		free(wav);
		return 2;
	}

	thr = threshold;
	wt = wait;
	if (autoMode) {
		/* reverse off then on, each with hold 0, hold 1, then bit saving; all failing, the error
		   of the try that got furthest */
		for (i = 0, err = 1; err && i < 6; i++) {
			rev = i >= 3;
			hold = i % 3 == 1;
			bitSave = i % 3 == 2;
			err = decode();
			if (err > best) best = err;
		}
		if (err) err = best;
	} else {
		rev = reverse;
		bitSave = bitSaveMode;
		hold = holdValue;
		err = decode();
	}
	free(wav);
	if (err) return err;
	if (datFile) {
		err = save(fileName, ".hdr", hdr, 128, body, 0);
		return err ? err : save(fileName, ".dat", body, BODY_SIZE, hdr, 0);
	}
	return save(fileName, ".mzt", hdr, 128, body, BODY_SIZE);
}

void GetMessageString(int code, char *message, int size)
{
	static const char *texts[] = {
		"正常に終了しました",
		"WAVファイルを開けません",
		"22050Hz,8bit,モノラルのWAVファイルではありません",
		"ヘッダが見つかりません",
		"ヘッダのチェックサムが一致しません",
		"本体が見つかりません",
		"本体のチェックサムが一致しません",
		"出力ファイルを書き込めません",
	};
	if (size > 0)
		snprintf(message, size, "%s", code >= 0 && code <= 7 ? texts[code] : "不明なエラーです");
}
