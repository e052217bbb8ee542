namespace Brimerel.MIP.Platform.Common
{
    public static class CommonHelpers
    {
        /// <summary>
        /// The address of a well from its zero-based row and column, such as "A1" or "H12"; rows
        /// past Z, on plates of more than 26 rows, go on as AA, AB, ...
        /// </summary>
        public static string GetWellAddress(int wellLocationY, int wellCountY, int wellLocationX)
        {
            var row = wellCountY > 26 && wellLocationY >= 26 ? "A" + (char)('A' + wellLocationY - 26) : ((char)('A' + wellLocationY)).ToString();
            return row + (wellLocationX + 1);
        }
    }
}
