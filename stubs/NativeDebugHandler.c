/* Stand-in for the maker's native crash handler, Ipc2.ConnectionNativeDebugHandler.dll, which
   LicensesBinaryEndpoint loads once per process. The .NET runtime on Linux handles its own
   signals, so this plain stand-in installs nothing: it only lets the endpoint start. */
void setNativeDebugHandler(void)
{
}
