using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Melvitia.Setup.VM.Pages
{
    public partial class InitWizardPageVM
    {
        // Characters easily confused (I, l, O, 0) are left out.
        private const string PWD_LOWER_CASE = "abcdefghijkmnopqrstuvwxyz";
        private const string PWD_UPPER_CASE = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        private const string PWD_DIGITS = "123456789";
        // Special characters that pass unchanged through a SQL string literal and a command-line argument.
        private const string PWD_SPECIAL_CHARS = "!#$%*+-=?@_";

        /// <summary>
        /// A random password of the given length, holding at least one character of each chosen kind and none of the others.
        /// </summary>
        public static string GenStrongPwd(int length, bool lowerCase, bool upperCase, bool digits, bool specialChars)
        {
            List<string> kinds = new List<string>();
            if (lowerCase) kinds.Add(PWD_LOWER_CASE);
            if (upperCase) kinds.Add(PWD_UPPER_CASE);
            if (digits) kinds.Add(PWD_DIGITS);
            if (specialChars) kinds.Add(PWD_SPECIAL_CHARS);
            if (kinds.Count == 0 || length < kinds.Count)
                throw new ArgumentOutOfRangeException("length");

            string all = string.Concat(kinds);
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                List<char> pwd = kinds.Select(k => k[GetRandomInt32(rng, k.Length)]).ToList();
                while (pwd.Count < length)
                {
                    pwd.Add(all[GetRandomInt32(rng, all.Length)]);
                }
                for (int i = pwd.Count - 1; i > 0; i--)
                {
                    int j = GetRandomInt32(rng, i + 1);
                    char c = pwd[i];
                    pwd[i] = pwd[j];
                    pwd[j] = c;
                }
                return new string(pwd.ToArray());
            }
        }
    }
}
