/* 替身：Windows 的 user32.dll 与 kernel32.dll（本机没有 Windows），只含本项目调用的函数。
 * FindWindow、SendMessage 转给 Win32Host.Install() 登记的托管函数；
 * LoadLibrary("user32.dll") 给出本库自身，GetProcAddress、FreeLibrary 即 dlsym、dlclose。 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <strings.h>

typedef intptr_t (*find_window_fn)(const char *, const char *);
typedef intptr_t (*send_message_fn)(intptr_t, int, intptr_t, intptr_t);

static find_window_fn find_window;
static send_message_fn send_message;

void Win32ShimRegister(find_window_fn find, send_message_fn send)
{
    find_window = find;
    send_message = send;
}

int FindWindow(const char *class_name, const char *window_name)
{
    return (int)find_window(class_name, window_name);
}

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam)
{
    return send_message(hwnd, msg, wparam, lparam);
}

int ChangeWindowMessageFilter(unsigned msg, int flags)
{
    return 1;
}

void *LoadLibrary(const char *path)
{
    Dl_info self;
    if (strncasecmp(path, "user32", 6) == 0 && dladdr((void *)LoadLibrary, &self))
        path = self.dli_fname;
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *lib, const char *name)
{
    return dlsym(lib, name);
}

int FreeLibrary(void *lib)
{
    return dlclose(lib) == 0;
}
