using System;

namespace ucplugin.util
{
    public class GuidUtil
    {
        /// <summary>
        /// Generates a GUID
        /// </summary>
        /// <param name="bRemoveBracesAndDashes">Specify if remove the braces and dashes</param>
        /// <returns>Generated GUID</returns>
        public static string GenerateGuid(bool bRemoveBracesAndDashes)
        {
            Guid guid = Guid.NewGuid();
            string guidstring = guid.ToString();
            if (bRemoveBracesAndDashes)
            {
                guidstring = guidstring.Replace("-", string.Empty);
            }
            return guidstring.ToUpper();
        }
    }
}
