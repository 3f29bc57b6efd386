/* Stand-in for Windows' user32.dll: DestroyIcon, which the plug-in calls after making its panel icon.
   Mono's System.Drawing keeps no native icon behind the handle it gives, so there is nothing to free. */
int DestroyIcon(void *icon)
{
    return icon != 0;
}
