namespace RenvoNex
{
    public static class CompanyInfo
    {
        public const string CompanyName = "Fabrikam Software";

        public const string ProductName = "NS Remote Desktop";

        public const string Website = "https://solvario.example/";

        public const string WebsiteDisplay = "solvario.example";

        public const string Phone1 = "03000000001";

        public const string Phone2 = "03000000002";

        /// <summary>
        /// Two spaces either side of the bar separate the numbers.
        /// </summary>
        public static string PhonesLine => $"Mobile: {Phone1}  |  {Phone2}";

        /// <summary>
        /// Uses \r\n line breaks, giving three lines: name, website, phones.
        /// </summary>
        public static string ContactBlock =>
            $"{CompanyName}\r\nWebsite: {Website}\r\n{PhonesLine}";
    }
}
