/* Stand-in for the game, a host program that can't be had here: it writes the arguments it got to
 * launch-args.txt in its working folder and runs until it is closed. Native on purpose: under Mono
 * a native valheim.exe shows as the process "valheim", as the launcher looks for it. */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    FILE *f = fopen("launch-args.txt", "w");
    for (int i = 1; f && i < argc; i++) fprintf(f, "%s\n", argv[i]);
    if (f) fclose(f);
    for (;;) pause();
}
