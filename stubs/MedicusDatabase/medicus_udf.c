/*
 * Stand-in for the file functions of the MEDICUS AIS's database server (A_SetRoot, A_FileSave, A_FileAppend,
 * A_FileLoad, A_FileSize, A_FileExists, A_FileDelete, A_FileRename): a Firebird UDF library that keeps
 * content as plain files under a root folder. The root is passed explicitly; schema.sql wraps these
 * functions in PSQL functions of the names the persistor calls, which keep the root A_SetRoot set in the
 * attachment's USER_SESSION context.
 *
 * A relative path is the folder part (may be empty, '\' or '/' separated) and a file name; the file is
 * <root>/<path>/<name>. Integer results: 1 = done, 0 = failed. Size: bytes, -1 when there is no file.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

/* The blob descriptor Firebird passes to a UDF for a BLOB parameter (ibase.h's BLOBCALLBACK). */
typedef struct blobcallback
{
	short (*blob_get_segment)(void *hnd, unsigned char *buffer, unsigned short buf_size, unsigned short *result_len);
	void *blob_handle;
	int blob_number_segments;
	int blob_max_segment;
	int blob_total_length;
	void (*blob_put_segment)(void *hnd, const unsigned char *buffer, unsigned short buf_size);
	int (*blob_lseek)(void *hnd, unsigned short mode, int offset);
} *BLOBCALLBACK;

#define SEGMENT 32768

/* Joins root, path and name into out ('\' taken as '/'); 0 when it does not fit or root is empty. */
static int full_path(char *out, size_t size, const char *root, const char *path, const char *name)
{
	if (root == NULL || *root == '\0' || name == NULL || *name == '\0')
		return 0;
	int n = snprintf(out, size, "%s/%s/%s", root, path ? path : "", name);
	if (n < 0 || (size_t)n >= size)
		return 0;
	for (char *p = out; *p; p++)
		if (*p == '\\')
			*p = '/';
	return 1;
}

/* Creates the folder of the file at full (mkdir -p of its parent). */
static int make_parent(const char *full)
{
	char buf[4096];
	if (strlen(full) >= sizeof(buf))
		return 0;
	strcpy(buf, full);
	char *slash = strrchr(buf, '/');
	if (slash == NULL)
		return 1;
	*slash = '\0';
	for (char *p = buf + 1; *p; p++)
	{
		if (*p == '/')
		{
			*p = '\0';
			if (mkdir(buf, 0770) != 0 && errno != EEXIST)
				return 0;
			*p = '/';
		}
	}
	return mkdir(buf, 0770) == 0 || errno == EEXIST;
}

static int write_blob(const char *full, const char *mode, BLOBCALLBACK data)
{
	if (!make_parent(full))
		return 0;
	FILE *f = fopen(full, mode);
	if (f == NULL)
		return 0;
	int ok = 1;
	if (data != NULL && data->blob_handle != NULL)
	{
		unsigned char buf[SEGMENT];
		unsigned short len = 0;
		long left = data->blob_total_length;
		while (left > 0 && data->blob_get_segment(data->blob_handle, buf, sizeof(buf), &len) && len > 0)
		{
			if (fwrite(buf, 1, len, f) != len)
			{
				ok = 0;
				break;
			}
			left -= len;
		}
	}
	if (fclose(f) != 0)
		ok = 0;
	return ok;
}

int er_dir_ok(const char *root)
{
	struct stat st;
	return root != NULL && *root != '\0' && stat(root, &st) == 0 && S_ISDIR(st.st_mode);
}

int er_file_save(const char *root, const char *path, const char *name, BLOBCALLBACK data)
{
	char full[4096];
	return full_path(full, sizeof(full), root, path, name) && write_blob(full, "wb", data);
}

int er_file_append(const char *root, const char *path, const char *name, BLOBCALLBACK data)
{
	char full[4096];
	return full_path(full, sizeof(full), root, path, name) && write_blob(full, "ab", data);
}

BLOBCALLBACK er_file_load(const char *root, const char *path, const char *name, BLOBCALLBACK out)
{
	char full[4096];
	FILE *f;
	if (out == NULL || out->blob_handle == NULL || !full_path(full, sizeof(full), root, path, name) || (f = fopen(full, "rb")) == NULL)
		return out;
	unsigned char buf[SEGMENT];
	size_t n;
	while ((n = fread(buf, 1, sizeof(buf), f)) > 0)
		out->blob_put_segment(out->blob_handle, buf, (unsigned short)n);
	fclose(f);
	return out;
}

long long er_file_size(const char *root, const char *path, const char *name)
{
	char full[4096];
	struct stat st;
	if (!full_path(full, sizeof(full), root, path, name) || stat(full, &st) != 0 || !S_ISREG(st.st_mode))
		return -1;
	return (long long)st.st_size;
}

int er_file_exists(const char *root, const char *path, const char *name)
{
	return er_file_size(root, path, name) >= 0;
}

int er_file_delete(const char *root, const char *path, const char *name)
{
	char full[4096];
	return full_path(full, sizeof(full), root, path, name) && unlink(full) == 0;
}

int er_file_rename(const char *root, const char *srcPath, const char *srcName, const char *dstPath, const char *dstName)
{
	char src[4096], dst[4096];
	return full_path(src, sizeof(src), root, srcPath, srcName) && full_path(dst, sizeof(dst), root, dstPath, dstName)
		&& make_parent(dst) && rename(src, dst) == 0;
}
