namespace MyVpnWindows
{
    /// <summary>
    /// IsRtl drives right-to-left layout; Code holds a culture name like fa-IR.
    /// </summary>
    public class LanguageOption
    {
        public string Code { get; set; }        // مثلاً fa-IR, en-US
        public string NativeName { get; set; }  // نام داخل خود زبان
        public string Flag { get; set; }        // ایموجی پرچم
        public bool IsRtl { get; set; }         // برای عربی/فارسی

        public LanguageOption()
        {
        }
    }
}
