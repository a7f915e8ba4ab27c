/*
 * Attached property that lets a PasswordBox's Password take part in two-way data binding, which
 * the plain Password property does not support.
 */
using System.Windows;
using System.Windows.Controls;

namespace PDF_Split_and_Merge.Models
{
    public static class PasswordBoxHelper
    {
        public static readonly DependencyProperty BoundPasswordProperty =
            DependencyProperty.RegisterAttached(
                "BoundPassword",
                typeof(string),
                typeof(PasswordBoxHelper),
                new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

        /// <summary>
        /// Shared by every box and true only during the synchronous SetBoundPassword call in
        /// PasswordBox_PasswordChanged; that is how OnBoundPasswordChanged tells a user edit from a
        /// source update.
        /// </summary>
        private static bool _isUpdating;

        public static string GetBoundPassword(DependencyObject obj)
            => (string)obj.GetValue(BoundPasswordProperty);

        public static void SetBoundPassword(DependencyObject obj, string value)
            => obj.SetValue(BoundPasswordProperty, value);

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PasswordBox passwordBox) return;

            // Unhooking before the Password write keeps that programmatic change from firing
            // PasswordChanged back into this helper. Rehooking afterwards leaves exactly one
            // subscription per box.
            passwordBox.PasswordChanged -= PasswordBox_PasswordChanged;

            // When the change came from typing, the box already holds the text, so it is not
            // written back.
            if (!_isUpdating)
                passwordBox.Password = e.NewValue?.ToString() ?? string.Empty;

            passwordBox.PasswordChanged += PasswordBox_PasswordChanged;
        }

        private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not PasswordBox passwordBox) return;

            _isUpdating = true;
            SetBoundPassword(passwordBox, passwordBox.Password);
            _isUpdating = false;
        }
    }
}
