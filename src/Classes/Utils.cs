/*
 * Static helpers for WPF forms and password storage. The GotFocus handlers select a box's whole
 * text, and Controls_KeyDown and FocoNoProximo move focus to the next control. CriarHashSenha
 * writes hashes that ConferirSenha checks, and ConferirSenha falls back to CreateMD5Hash for
 * hashes without a salt. TemMacDef and SemCaracterEspecial are standalone checks on bytes and
 * text.
 */
using System;
using System.Text;
using System.Windows.Controls;
using AC.AvalonControlsLibrary.Controls;
using System.Windows.Input;
using System.Windows;    
using System.Security.Cryptography;
using System.Data;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Interop;
namespace FensaZo.Classes
{
    public static class Utils
    {
        /// <summary>
        /// Fits a RoutedEventHandler; the cast throws InvalidCastException if the handler is
        /// attached to anything but a TextBox.
        /// </summary>
        public static void txtField_GotFocus(object sender, RoutedEventArgs e)
        {
            TextBox txtF = (TextBox)sender;
            if (String.IsNullOrEmpty(txtF.Text) == false)
                if (txtF.Text.Length > 0)
                    txtF.Select(0, txtF.Text.Length);
        }

        public static void maskField_GotFocus(object sender, RoutedEventArgs e)
        {
            MaskedTextBox txtF = (MaskedTextBox)sender;
            if (String.IsNullOrEmpty(txtF.Text) == false)
                if (txtF.Text.Length > 0)
                    txtF.Select(0, txtF.Text.Length);
        }

        public static void pasField_GotFocus(object sender, RoutedEventArgs e)
        {
            PasswordBox txtF = (PasswordBox)sender;
            txtF.SelectAll();
        }

        /// <summary>
        /// Enter moves focus to the next control instead of being handled by the box. In a
        /// MaskedTextBox, any other key except navigation and modifier keys first clears the text
        /// when all of it is selected.
        /// </summary>
        public static void Controls_KeyDown(object sender, KeyEventArgs e)
        {
            //Trap the Enter key
            if (e.Key == Key.Return)
            {
              //Move the focus to the next control.
                e.Handled = true;
                FocusNavigationDirection focusDirection = FocusNavigationDirection.Next;
                TraversalRequest request = new TraversalRequest(focusDirection);

                // FocusedElement may be null or not a UIElement; then focus stays where it is, but
                // Enter is still marked handled.
                UIElement elementWithFocus = Keyboard.FocusedElement as UIElement;
                if (elementWithFocus != null)
                {
                    elementWithFocus.MoveFocus(request);
                }
            }
            else if (sender is MaskedTextBox)
            { 
                MaskedTextBox tbox = (MaskedTextBox)sender;
                // Equal lengths mean the whole text is selected, as after maskField_GotFocus; an
                // empty box with no selection also matches, and clearing it changes nothing.
                if (tbox.Text.Length == tbox.SelectionLength && !IsNavigationKey(e.Key))
                    tbox.Text = ""; 
            }
        }

        /// <summary>
        /// Keys listed here, including Key.System, which WPF reports for Alt combinations, leave a
        /// fully selected mask uncleared.
        /// </summary>
        private static bool IsNavigationKey(Key key)
        {
            return key == Key.Tab || key == Key.Left || key == Key.Right || key == Key.Up
                || key == Key.Down || key == Key.Home || key == Key.End || key == Key.PageUp
                || key == Key.PageDown || key == Key.LeftShift || key == Key.RightShift
                || key == Key.LeftCtrl || key == Key.RightCtrl || key == Key.LeftAlt
                || key == Key.RightAlt || key == Key.System;
        }

        public static void FocoNoProximo()
        {
            FocusNavigationDirection focusDirection = FocusNavigationDirection.Next;
            TraversalRequest request = new TraversalRequest(focusDirection);

            UIElement elementWithFocus = Keyboard.FocusedElement as UIElement;
            if (elementWithFocus != null)
            {
                elementWithFocus.MoveFocus(request);
            }
        }

        public static string CreateMD5Hash(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            // UnicodeEncoding is UTF-16 little-endian, two bytes per character, so the same text
            // encoded another way hashes differently.
            UnicodeEncoding EncodedData = new UnicodeEncoding();
            byte[] data = EncodedData.GetBytes(input);
            byte[] hash = md5.ComputeHash(data);

            StringBuilder sb = new StringBuilder();
            // The 16 MD5 bytes become 32 uppercase hex characters, two per byte; byte 10 becomes
            // 0A.
            for (int i = 0; i < hash.Length; i++)
                sb.Append(hash[i].ToString("X2"));
           
            return sb.ToString();
        }

        /// <summary>
        /// Hash of a password to be stored: PBKDF2 (SHA-256, 100000 iterations) with a random
        /// 16-byte salt, written as "salt:hash" in Base64.
        /// </summary>
        public static string CriarHashSenha(string senha)
        {
            // The result is 24 Base64 characters of salt, a colon, and 44 Base64 characters of
            // hash; Base64 never contains a colon, and ConferirSenha depends on that when it
            // splits.
            byte[] sal = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(sal);
            return Convert.ToBase64String(sal) + ":" + Convert.ToBase64String(DerivarSenha(senha, sal));
        }

        /// <summary>
        /// Checks a password against a hash from CriarHashSenha. A stored hash without a salt was
        /// written by an earlier version, as CreateMD5Hash, and is checked that way.
        /// </summary>
        public static bool ConferirSenha(string senha, string hashGravado)
        {
            string[] partes = hashGravado.Split(':');
            // An MD5 hex string has no colon, so it splits into one part and lands here; any part
            // count other than two, such as a string with two colons, does too.
            if (partes.Length != 2) return hashGravado.Equals(CreateMD5Hash(senha));
            // Derives again with the stored salt; the strings match only for the same password,
            // the same salt and the same DerivarSenha parameters.
            return Convert.ToBase64String(DerivarSenha(senha, Convert.FromBase64String(partes[0]))).Equals(partes[1]);
        }

        private static byte[] DerivarSenha(string senha, byte[] sal)
        {
            // Changing the iteration count, the hash algorithm or the 32-byte length makes every
            // stored hash stop matching.
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(senha, sal, 100000, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(32);
        }

        /// <summary>
        /// Returns true as soon as any byte is nonzero; an empty or all-zero array gives false.
        /// </summary>
        public static bool TemMacDef(byte[] macBytes)
        {
            bool defined = false;
            for (int nI = 0; nI < macBytes.Length; nI++)
            {
                if (macBytes[nI] != 0)
                {
                    defined = true;
                    break;
                }
            }
            return defined;
        }

        public static bool SemCaracterEspecial(String Text)
        {
            // Only unaccented ASCII letters, digits, space, hyphen, plus and slash pass; empty
            // text returns true and null text throws.
            string CharAllowed = "abcdefghijklmnopqrstuvxwyzABCDEFGHIJKLMNOPQRSTUVXWYZ 01234567890-+/";
            for (int x = 0; x < Text.Length; x++)
                if (CharAllowed.IndexOf(Text[x]) < 0)
                    return false;
            return true;
        }
    }
}
