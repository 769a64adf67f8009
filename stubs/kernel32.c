/* Stand-in for the Windows kernel32 SearchPath that sxs32task calls through
 * DllImport("kernel32.dll"), with only what that call uses: lpPath and
 * lpExtension come in null. It searches the current folder, then each folder of
 * PATH, for lpFileName; Mono passes the strings as UTF-8. Built as a shared
 * library and preloaded into xbuild with LD_PRELOAD. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

/* Looks for name in the len characters of dir; returns as SearchPath does. */
static unsigned int search_in ( const char *dir, int len, const char *name, int size, char *buffer, char **part )
{
	char cwd[4096] = "", path[8192];
	int n;

	if ((0 == len || '/' != dir[0]) && NULL == getcwd ( cwd, sizeof cwd ))
		return 0;
	n = snprintf ( path, sizeof path, "%s%s%.*s/%s", cwd, ( '\0' != cwd[0] && 0 < len ) ? "/" : "", len, dir, name );
	if (n < 0 || (int)sizeof path <= n || 0 != access ( path, F_OK ))
		return 0;
	if (size <= n)
		return (unsigned int)( n + 1 );
	strcpy ( buffer, path );
	*part = strrchr ( buffer, '/' ) + 1;
	return (unsigned int)n;
}

unsigned int SearchPath ( const char *lpPath, const char *lpFileName, const char *lpExtension, int nBufferLength, char *lpBuffer, char **lpFilePart )
{
	const char *dirs = getenv ( "PATH" );
	unsigned int n = search_in ( "", 0, lpFileName, nBufferLength, lpBuffer, lpFilePart );

	while (0 == n && NULL != dirs && '\0' != *dirs) {
		const char *end = strchr ( dirs, ':' );
		int len = NULL != end ? (int)( end - dirs ) : (int)strlen ( dirs );
		n = search_in ( dirs, len, lpFileName, nBufferLength, lpBuffer, lpFilePart );
		dirs = NULL != end ? end + 1 : dirs + len;
	}
	return n;
}
