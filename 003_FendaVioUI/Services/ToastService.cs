/*
 * Each Show method wraps its text in a ToastMessage of the matching ToastType and raises OnToast
 * to every current subscriber; with no subscriber the message is silently dropped.
 */
using System;

namespace FendaVio.UI.Services
{
    public class ToastService
    {
        /// <summary>
        /// Stays null until a handler subscribes, which is why every Show method uses the
        /// null-conditional invoke.
        /// </summary>
        public event Action<ToastMessage>? OnToast;

        public void ShowSuccess(string message) => OnToast?.Invoke(new ToastMessage { Message = message, Type = ToastType.Success });
        public void ShowError(string message) => OnToast?.Invoke(new ToastMessage { Message = message, Type = ToastType.Error });
        public void ShowWarning(string message) => OnToast?.Invoke(new ToastMessage { Message = message, Type = ToastType.Warning });
        public void ShowInfo(string message) => OnToast?.Invoke(new ToastMessage { Message = message, Type = ToastType.Info });
    }

    public class ToastMessage
    {
        public string Message { get; set; } = "";
        public ToastType Type { get; set; }
        /// <summary>
        /// Defaults to the local clock time when the message is constructed.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;
    }

    public enum ToastType
    {
        Success,
        Error,
        Warning,
        Info
    }
}
