/* Stand-in for the one wininet.dll call the program makes (InternetSetOption), which Linux lacks.
 * Built as libwininet.so so Mono finds it for [DllImport("wininet.dll")]; it reports success, as
 * Windows does when it announces a changed proxy setting to running programs. */
int InternetSetOption(void *internet, int option, void *buffer, int length)
{
    (void)internet; (void)option; (void)buffer; (void)length;
    return 1;
}
