namespace VPNClient
{
    public static class AppInfo
    {
        /// <summary>Mã ngắn của ngôn ngữ giao diện cho nút ngôn ngữ: "vi" → "VI", "en" → "EN", "zh" → "ZH".</summary>
        public static string LanguageCode(string language)
        {
            switch ((language ?? "").ToLowerInvariant())
            {
                case "en": return "EN";
                case "zh": return "ZH";
                default: return "VI";
            }
        }
    }
}
