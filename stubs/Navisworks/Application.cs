// STAND-IN for the Navisworks .NET API (Autodesk.Navisworks.Api), which can't be had here: only the members
// RSXP calls. A document opens from a small XML model file (see Document.TryOpenFile); the host program that
// shows the window and runs the commands is Roamer/.
using System;
using System.Windows.Forms;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        public static Document ActiveDocument { get; internal set; }
        public static ApplicationGui Gui { get; } = new ApplicationGui();

        public static Progress BeginProgress(string title, string message) => new Progress();

        public static void EndProgress() { }
    }

    public sealed class ApplicationGui
    {
        /// <summary>The host's main window; the host sets it when its window opens.</summary>
        public IWin32Window MainWindow { get; set; }

        /// <summary>The signed-in Autodesk account; nobody signs in to the stand-in.</summary>
        public string SignInUserId => null;
    }

    /// <summary>A progress bar the host shows; Update answers false once the host cancelled.</summary>
    public sealed class Progress
    {
        internal Progress() { }

        public double Fraction { get; private set; }
        public bool IsCanceled { get; private set; }

        public bool Update(double fraction)
        {
            Fraction = fraction;
            return !IsCanceled;
        }

        public void BeginSubOperation(double fraction, string message) { }

        public void EndSubOperation(bool completed) { }

        /// <summary>The host's cancel button.</summary>
        public void Cancel() => IsCanceled = true;
    }
}
