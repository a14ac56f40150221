/* Stand-in for the main program that the updater closes, replaces and starts:
   it only stays running until it is closed. Build: cc -o MainApp.exe MainApp.c */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
