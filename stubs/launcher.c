/*
 * Stand-in for the Windows shell's start of "Tallavel Agent App" (a name without .exe), used off Windows only:
 * a native program of that name that runs "Tallavel Agent App.exe" beside it in the Mono runtime it embeds.
 * Mono names a process after its executable file, so under "mono X.exe" every program is called mono-sgen;
 * run this way, the tray's process is called "Tallavel Agent App", as on Windows, which is the name the tray's
 * one-instance check and the updater's stop and restart of the tray look for.
 */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/environment.h>
#include <mono/metadata/mono-config.h>

int main(int argc, char **argv)
{
    char self[PATH_MAX], exe[PATH_MAX + 8], config[PATH_MAX + 16];
    ssize_t n = readlink("/proc/self/exe", self, sizeof self - 1);
    if (n <= 0)
        return 1;
    self[n] = 0;
    snprintf(exe, sizeof exe, "%s.exe", self);
    snprintf(config, sizeof config, "%s.exe.config", self);
    *strrchr(self, '/') = 0;

    /* The code's paths use backslashes, as in every start command (README). */
    setenv("MONO_IOMAP", "all", 0);
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init(exe);
    mono_domain_set_config(domain, self, config);
    MonoAssembly *assembly = mono_domain_assembly_open(domain, exe);
    if (assembly == NULL) {
        fprintf(stderr, "cannot load %s\n", exe);
        return 1;
    }
    argv[0] = exe;
    mono_jit_exec(domain, assembly, argc, argv);
    int status = mono_environment_exitcode_get();
    mono_jit_cleanup(domain);
    return status;
}
