/* Stand-in for Windows kernel32's SetDllDirectory under Mono: there is no DLL search path to set
   here, so it only reports success for a path, as kernel32 does for an existing folder. */
int SetDllDirectory(const unsigned short *path)
{
    return path != 0;
}
