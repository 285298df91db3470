/* Stand-in for the recording server's setup program (Bin/Setup/SetupApp.exe): it runs, doing nothing, until it is ended. */
#include <unistd.h>

int main(void)
{
    pause();
    return 0;
}
