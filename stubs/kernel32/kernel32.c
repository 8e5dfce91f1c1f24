/*
 * Stand-in for kernel32.dll's CreateFile under Mono off Windows (named by the dllmap in
 * src/App.config). It maps "\\.\<mount point>" to the block device mounted there, read from
 * /proc/mounts, and opens that device through Mono's own System.IO.MonoIO.Open(string, ...),
 * since FileStream under Mono takes only the handles that MonoIO gives, not a file descriptor.
 */
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <mono/metadata/appdomain.h>
#include <mono/metadata/class.h>
#include <mono/metadata/debug-helpers.h>
#include <mono/metadata/object.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

static int find_device(const char *mount_point, char *device, size_t size)
{
    FILE *mounts = setmntent("/proc/mounts", "r");
    struct mntent *entry;
    int found = 0;

    if (mounts == NULL)
        return 0;
    while (!found && (entry = getmntent(mounts)) != NULL)
    {
        if (strcmp(entry->mnt_dir, mount_point) == 0)
        {
            snprintf(device, size, "%s", entry->mnt_fsname);
            found = 1;
        }
    }
    endmntent(mounts);
    return found;
}

void *CreateFile(const char *file_name, int32_t access, int32_t share, uint32_t security_attributes,
                 int32_t mode, uint32_t flags_and_attributes, uint32_t template_file)
{
    const char *prefix = "\\\\.\\";
    char device[4096];
    int32_t options = 0, error = 0;
    void *args[6];
    MonoObject *exception = NULL, *handle;
    MonoMethodDesc *desc;
    MonoMethod *open;

    if (strncmp(file_name, prefix, strlen(prefix)) != 0
        || !find_device(file_name + strlen(prefix), device, sizeof device))
        return INVALID_HANDLE_VALUE;

    /* The string overload: MonoIO has a char* Open with as many parameters. */
    desc = mono_method_desc_new(":Open(string,System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,"
                                "System.IO.FileOptions,System.IO.MonoIOError&)", 1);
    open = mono_method_desc_search_in_class(desc, mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
    mono_method_desc_free(desc);
    if (open == NULL)
        return INVALID_HANDLE_VALUE;

    args[0] = mono_string_new(mono_domain_get(), device);
    args[1] = &mode;
    args[2] = &access;
    args[3] = &share;
    args[4] = &options;
    args[5] = &error;
    handle = mono_runtime_invoke(open, NULL, args, &exception);
    if (exception != NULL || handle == NULL)
        return INVALID_HANDLE_VALUE;
    return *(void **)mono_object_unbox(handle);
}
