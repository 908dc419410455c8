/*
 * Stand-in for Native.dll, the licence component that src/Native.cs calls. It is part of a
 * licence check, so it always refuses: every function returns NULL (a null string in C#) and
 * never computes a value. Built with gcc as libNative.so and mapped by the service's dllmap.
 */
#include <stddef.h>

const char *NativeFunctionOne(char *managedString, int managedStringLength) { return NULL; }
const char *NativeFunctionTwo(char *managedString, int managedStringLength) { return NULL; }
const char *NativeFunctionThree(char *managedString, int managedStringLength) { return NULL; }
const char *NativeFunctionFour(char *managedString, int managedStringLength) { return NULL; }
