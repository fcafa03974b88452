/* Stand-in for the Windows host's user32.dll: only SendInput, which the wake path calls.
   It moves nothing; it prints one line per call to standard error and reports the inputs as sent.
   Build: cc -shared -fPIC -o libuser32.so SendInput.c (Mono maps "user32.dll" to libuser32.so). */
#include <stdint.h>
#include <stdio.h>

typedef struct
{
    int32_t dx;
    int32_t dy;
    uint32_t mouse_data;
    uint32_t flags;
    uint32_t time;
    uintptr_t extra_info;
} mouse_input_t;

typedef struct
{
    uint32_t type;
    mouse_input_t mi;
} input_t;

unsigned int SendInput(unsigned int count, const input_t *inputs, int size)
{
    for (unsigned int i = 0; i < count; i++)
    {
        fprintf(stderr, "SendInput: type=%u dx=%d dy=%d flags=0x%x (size %d)\n",
                inputs[i].type, inputs[i].mi.dx, inputs[i].mi.dy, inputs[i].mi.flags, size);
    }
    fflush(stderr);
    return count;
}
