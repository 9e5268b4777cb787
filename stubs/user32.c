/* Stand-in for user32.dll's SendInput on this machine, which has no input device to drive:
   nothing is injected. Each event is printed on standard error and all are reported inserted.
   Built as stubs/libuser32.dll.so, where Mono looks for "user32.dll" with LD_LIBRARY_PATH=stubs. */
#include <stdint.h>
#include <stdio.h>

typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; void *extra; } MOUSEINPUT;
typedef struct { uint16_t vk, scan; uint32_t flags, time; void *extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

unsigned int SendInput(unsigned int count, const INPUT *inputs, int size) {
  for (unsigned int i = 0; i < count; i++) {
    const INPUT *in = (const INPUT *)((const char *)inputs + (size_t)i * size);
    if (in->type == 0) fprintf(stderr, "SendInput mouse dx=%d dy=%d mouseData=%d flags=0x%x\n", in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.flags);
    else fprintf(stderr, "SendInput keyboard wVk=0x%x wScan=0x%x flags=0x%x\n", in->u.ki.vk, in->u.ki.scan, in->u.ki.flags);
  }
  return count;
}
