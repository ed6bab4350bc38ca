/* Stands in for the native host program: embeds Mono and calls FennoRex.StInterface as it does. */
#include <stdio.h>
#include <mono/jit/jit.h>
#include <mono/metadata/assembly.h>
#include <mono/metadata/mono-config.h>

static MonoClass *cls;

static void call(const char *name, int argc, void **args)
{
    MonoObject *exc = NULL;
    mono_runtime_invoke(mono_class_get_method_from_name(cls, name, argc), NULL, args, &exc);
    if (exc) {
        MonoMethod *message = mono_class_get_method_from_name(mono_get_exception_class(), "get_Message", 0);
        MonoString *text = (MonoString *)mono_runtime_invoke(mono_object_get_virtual_method(exc, message), exc, NULL, NULL);
        printf("%s: %s\n", name, mono_string_to_utf8(text));
    }
}

static void on_label(int slot, char *label, int size)
{
    printf("slot %d: %.*s\n", slot, size, label);
    fflush(stdout);
}

int main(int argc, char **argv)
{
    mono_config_parse(NULL);
    MonoDomain *domain = mono_jit_init("host");
    cls = mono_class_from_name(mono_assembly_get_image(mono_domain_assembly_open(domain, argv[1])), "FennoRex", "StInterface");
    if (argc == 2) {
        call("showMessage", 0, NULL);
        return 0;
    }
    mono_unichar2 list[4096] = {0}, *type = mono_string_to_utf16(mono_string_new(domain, argv[2]));
    int size = sizeof list - 2, slot;
    void *callback = on_label;
    call("getListDevices", 3, (void *[]){type, list, &size});
    printf("%s\n", mono_string_to_utf8(mono_string_from_utf16(list)));
    for (slot = 0; slot < 3 && slot + 3 < argc; slot++)
        call("scannerClaim", 4, (void *[]){&slot, type, mono_string_to_utf16(mono_string_new(domain, argv[slot + 3])), &callback});
    while ((size = getchar()) != '\n' && size != EOF)
        ;
    while (slot--)
        call("scannerReleaseAndClose", 1, (void *[]){&slot});
    return 0;
}
