/* Stand-in for Windows' shell32.dll under Mono, built by tests/HuanSetup.Tests.csproj as libshell32.dll.so.
 * SHChangeNotify tells Explorer that file associations changed; there is no Explorer here and nothing
 * to refresh, so it does nothing. */
void SHChangeNotify(int wEventId, unsigned int uFlags, const void *dwItem1, const void *dwItem2)
{
    (void)wEventId; (void)uFlags; (void)dwItem1; (void)dwItem2;
}
