/* Stands in for the Windows API's kernel32 on Linux: WritePrivateProfileString alone, the one
   function gpuoccontrol calls, with the INI work handed to GLib's GKeyFile. */
#include <glib.h>

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    gchar *file = g_strdelimit(g_strdup(path), "\\", '/');
    GKeyFile *ini = g_key_file_new();
    long ok;

    g_key_file_load_from_file(ini, file, G_KEY_FILE_KEEP_COMMENTS, NULL);
    g_key_file_set_value(ini, section, key, val);
    ok = g_key_file_save_to_file(ini, file, NULL);
    g_key_file_free(ini);
    g_free(file);
    return ok;
}
