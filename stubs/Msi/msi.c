/*
 * Stand-in for Windows Installer (msi.dll): MsiGetProductInfo only, the one call the server makes
 * (ERepositoryServer.Persistence.Helpers.ResolveValvivexServerRootDir).
 *
 * The installed products and their properties are read from the file named by the environment
 * variable MSI_PRODUCTS, written like this:
 *
 *     [{8FE2C676-72E8-4024-9066-710FE32112E8}]
 *     InstallLocation=/srv/valvivex
 *
 * No variable or no file means no product is installed. Strings are char* (the P/Invoke uses the
 * default CharSet.Ansi, which Mono marshals as UTF-8); sizes count chars without the terminator.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608

static char *trim(char *s)
{
	char *e;
	while (*s == ' ' || *s == '\t')
		s++;
	e = s + strlen(s);
	while (e > s && (e[-1] == '\n' || e[-1] == '\r' || e[-1] == ' ' || e[-1] == '\t'))
		*--e = '\0';
	return s;
}

int MsiGetProductInfo(const char *product, const char *property, char *value, unsigned int *size)
{
	const char *path = getenv("MSI_PRODUCTS");
	char line[4096];
	int in_product = 0, product_found = 0, result = ERROR_UNKNOWN_PRODUCT;
	FILE *f;

	if (product == NULL || property == NULL || (value != NULL && size == NULL))
		return ERROR_INVALID_PARAMETER;
	if (path == NULL || (f = fopen(path, "r")) == NULL)
		return ERROR_UNKNOWN_PRODUCT;

	while (fgets(line, sizeof line, f) != NULL) {
		char *s = trim(line), *eq;
		if (*s == '[') {
			char *end = strchr(s, ']');
			if (end != NULL)
				*end = '\0';
			in_product = strcasecmp(s + 1, product) == 0;
			product_found |= in_product;
			continue;
		}
		if (!in_product || (eq = strchr(s, '=')) == NULL)
			continue;
		*eq = '\0';
		if (strcasecmp(trim(s), property) != 0)
			continue;
		{
			const char *v = trim(eq + 1);
			unsigned int len = (unsigned int)strlen(v);
			if (value == NULL) {
				result = ERROR_SUCCESS;
			} else if (*size <= len) {
				result = ERROR_MORE_DATA;
			} else {
				memcpy(value, v, len + 1);
				result = ERROR_SUCCESS;
			}
			if (size != NULL)
				*size = len;
		}
		fclose(f);
		return result;
	}
	fclose(f);
	return product_found ? ERROR_UNKNOWN_PROPERTY : ERROR_UNKNOWN_PRODUCT;
}
