/*
 * Stand-in for the patch vendor's native library mafupdate.dll, which is not part of this project
 * and can't be had. Built as libmafupdate.so beside AWPatcher.exe, where Mono loads it for
 * "mafupdate.dll", it has the one function that the patcher calls:
 *   int Update(patchFilename, originalDirectory, statusCallback, messageCallback)
 * Its patch file format is its own: the first line is "MAFUPDATE PATCH 1", then one entry a line,
 *   A <path> <size>   adds the file <path> with the <size> bytes that follow the line
 *   M <path> <size>   replaces the existing file <path> with the <size> bytes that follow the line
 *   D <path>          deletes the file <path>
 * where <path> is relative to originalDirectory; a newline after the bytes is allowed.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <errno.h>
#include <unistd.h>

#define FORMAT_LINE "MAFUPDATE PATCH 1\n"

typedef void (*StatusCallback)(const char *filename, int fileProgress, int totalProgress);
typedef int (*MessageCallback)(const char *message, int queryAbort);

/* Reads the next entry; returns 1 for an entry, 0 at the end, -1 for a malformed line. */
static int read_entry(FILE *patch, char *op, char *path, long *size)
{
	char line[4096], *sizeText, *end;

	do {
		if (!fgets(line, sizeof line, patch))
			return 0;
	} while (line[0] == '\n');

	line[strcspn(line, "\n")] = 0;
	if (strlen(line) < 3 || line[1] != ' ' || !strchr("AMD", line[0]))
		return -1;
	*op = line[0];
	strcpy(path, line + 2);
	*size = 0;
	if (*op == 'D')
		return 1;

	sizeText = strrchr(path, ' ');
	if (!sizeText)
		return -1;
	*sizeText++ = 0;
	*size = strtol(sizeText, &end, 10);
	return (*end == 0 && *size >= 0 && path[0]) ? 1 : -1;
}

/* Copies size bytes of the patch into the file name; returns 0, or -1 with errno set. */
static int write_file(FILE *patch, const char *name, long size)
{
	char buffer[4096];
	FILE *out = fopen(name, "wb");

	if (!out)
		return -1;
	while (size > 0) {
		size_t block = size < (long)sizeof buffer ? (size_t)size : sizeof buffer;
		if (fread(buffer, 1, block, patch) != block || fwrite(buffer, 1, block, out) != block) {
			fclose(out);
			return -1;
		}
		size -= block;
	}
	return fclose(out);
}

int Update(const char *patchFilename, const char *originalDirectory,
           StatusCallback statusCallback, MessageCallback messageCallback)
{
	char line[sizeof FORMAT_LINE], path[4096], name[8192], message[8500], op;
	long size, length, count = 0, done = 0;
	int result, errors = 0;
	FILE *patch = fopen(patchFilename, "rb");

	/* first pass: the format line and every entry with all of its bytes */
	result = patch && fgets(line, sizeof line, patch) && strcmp(line, FORMAT_LINE) == 0 ? 1 : -1;
	if (result == 1) {
		fseek(patch, 0, SEEK_END);
		length = ftell(patch);
		fseek(patch, strlen(FORMAT_LINE), SEEK_SET);
		while ((result = read_entry(patch, &op, path, &size)) == 1 && ftell(patch) + size <= length) {
			fseek(patch, size, SEEK_CUR);
			count++;
		}
	}
	if (result != 0) {
		snprintf(message, sizeof message, "'%s' is invalid.", patchFilename);
		messageCallback(message, 1);
		if (patch)
			fclose(patch);
		return 1;
	}

	fseek(patch, strlen(FORMAT_LINE), SEEK_SET);
	while (read_entry(patch, &op, path, &size) == 1) {
		long start = ftell(patch);

		snprintf(name, sizeof name, "%s/%s", originalDirectory, path);
		message[0] = 0;
		if (op == 'D' && remove(name) != 0)
			snprintf(message, sizeof message, "Delete File Patch failed for %s: %s", path, strerror(errno));
		else if (op == 'M' && access(name, F_OK) != 0)
			snprintf(message, sizeof message, "Modify File Patch failed for %s: %s", path, strerror(errno));
		else if (op != 'D' && write_file(patch, name, size) != 0)
			snprintf(message, sizeof message, "%s File Patch failed for %s: %s",
			         op == 'A' ? "Add" : "Modify", path, strerror(errno));

		fseek(patch, start + size, SEEK_SET);
		if (message[0]) {
			errors = 1;
			if (messageCallback(message, 0))
				break;
		}
		statusCallback(path, 100, (int)(++done * 100 / count));
	}
	fclose(patch);

	statusCallback(errors ? "Done. Errors have occured." : "Successful.", 100, 100);
	return errors;
}
