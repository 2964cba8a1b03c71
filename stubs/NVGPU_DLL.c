/* Stands in for the GPU driver library NVGPU_DLL.dll: there is no GPU, the GPUs are simulated in
   the INI file named by NVGPU_STATE (nvgpu.ini in the working directory by default), one group a
   GPU ([GPU0], [GPU1], ...) with the keys OverclockMax, Core, Memory and one key a curve point. */
#include <glib.h>
#include <ctype.h>

static int selected, exported;

static const char *state_path(void)
{
    const char *path = g_getenv("NVGPU_STATE");
    return path ? path : "nvgpu.ini";
}

static GKeyFile *load(void)
{
    GKeyFile *state = g_key_file_new();
    g_key_file_load_from_file(state, state_path(), G_KEY_FILE_NONE, NULL);
    return state;
}

/* Stores key=value on the GPU; -5, storing nothing, when the file has no such GPU. */
static int store(int gpu, const char *key, int value)
{
    GKeyFile *state = load();
    gchar *group = g_strdup_printf("GPU%d", gpu);
    int ret = -5;

    if (g_key_file_has_group(state, group))
    {
        g_key_file_set_integer(state, group, key, value);
        ret = g_key_file_save_to_file(state, state_path(), NULL) ? 0 : -1;
    }
    g_free(group);
    g_key_file_free(state);
    return ret;
}

int Get_GPU_TotalNumber(void)
{
    GKeyFile *state = load();
    int count = 0;
    gchar *group = g_strdup("GPU0");

    while (g_key_file_has_group(state, group))
    {
        g_free(group);
        group = g_strdup_printf("GPU%d", ++count);
    }
    g_free(group);
    g_key_file_free(state);
    return count;
}

int InitGPU_API(void)
{
    return Get_GPU_TotalNumber() > 0 ? 0 : -6;
}

int Set_GPU_Number(int number)
{
    selected = number;
    return 0;
}

int Get_GPU_Overclock_Max(void)
{
    GKeyFile *state = load();
    gchar *group = g_strdup_printf("GPU%d", selected);
    int max = g_key_file_get_integer(state, group, "OverclockMax", NULL);

    g_free(group);
    g_key_file_free(state);
    return max;
}

int Set_GPU_OVERCLOCK(int E_Over, int OC_GPU, int OC_M, int OC_V)
{
    int ret = store(selected, "Core", E_Over ? OC_GPU : 0);
    return ret ? ret : store(selected, "Memory", E_Over ? OC_M : 0);
}

int Set_CoreOC(int index, int offset)
{
    return store(index, "Core", offset);
}

int Set_MEMOC(int index, int offset)
{
    return store(index, "Memory", offset);
}

int Set_VFOffset(int number, int vfPointIdx, int freqOffsetkHz)
{
    gchar *point = g_strdup_printf("%d", vfPointIdx);
    int ret = store(number, point, freqOffsetkHz);

    g_free(point);
    return ret;
}

/* Writes the curve points of the next GPU (GPU 0 at the first call of a run) under [VF] of the file. */
void *Get_VFPointFile(const char *file_path)
{
    GKeyFile *state = load(), *vf = g_key_file_new();
    gchar *group = g_strdup_printf("GPU%d", exported++);
    gchar *file = g_strdelimit(g_strdup(file_path), "\\", '/');
    gchar **keys = g_key_file_get_keys(state, group, NULL, NULL);

    for (gchar **key = keys; key && *key; key++)
    {
        if (isdigit((unsigned char)**key))
        {
            gchar *value = g_key_file_get_value(state, group, *key, NULL);
            g_key_file_set_value(vf, "VF", *key, value);
            g_free(value);
        }
    }
    g_key_file_save_to_file(vf, file, NULL);
    g_strfreev(keys);
    g_free(file);
    g_free(group);
    g_key_file_free(vf);
    g_key_file_free(state);
    return NULL;
}
