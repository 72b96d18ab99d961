/* Stand-in for the MetaTrader terminal (terminal64.exe / terminal.exe), which this machine lacks.
   Built natively, so that its process name and image path are those that the setup helper
   matches; it only stays running until it is closed or killed. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
