using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  /// <summary>
  /// Helfer-Klasse(n) fuer graphische Userinterfaces unter WPF
  /// </summary>
  public static class UIHelpher
  {
    /// <summary>
    /// Wartet im Thread bis der Task beendet. Wenn der im gleichen Thread läuft, wie der Task ist das
    /// noehtwendig, weil der Wartende Thread auch den neuen Thread auführen muss. <br />
    /// wie ist wird das UI zwischendurch upgedatet.
    /// </summary>
    /// <param name="ATask"></param>
    public static void WaitWithPumping(this Task ATask)
    {
      // The argument is checked before any dispatcher frame is pushed, so a null task never starts
      // a nested loop.
      if (ATask == null)
        throw new ArgumentNullException("WaitWithPumping.ATask {91D0AD3D-5D83-4AE2-9B17-1EA21F9FD2E5}");

      var LNestedFrame = new DispatcherFrame();
      // The continuation runs whether the task completes, faults or is canceled. Clearing Continue
      // ends the nested frame, which lets PushFrame return.
      ATask.ContinueWith(_ => LNestedFrame.Continue = false);
      // PushFrame runs a nested message loop on the calling thread. Dispatcher work queued to this
      // thread, including the UI, keeps being processed until the frame ends.
      Dispatcher.PushFrame(LNestedFrame);
      // The task has finished by now, so Wait returns at once. It still rethrows a fault or
      // cancellation as an AggregateException.
      ATask.Wait();
    }

    /// <summary>
    /// Fuehrt eine Action mit Prioritaet Normal im UI Thread aus. <br />
    /// Kann Deadlock bilden. 
    /// </summary>
    /// <remarks>
    /// Ein Dispatcher ist an einen Thread gebunden.<br />
    /// Wenn nun zwei Threads versuchen aufeinander zu warten,<br />
    /// entsteht ein Deadlock
    /// </remarks>
    /// <param name="AAction">Die auszufuehrende Aktion.</param>
    public static void RunInUIThread(Action AAction)
    {
      // Invoke is synchronous: the caller blocks until the action has run on the UI thread.
      Application.Current.Dispatcher.Invoke(AAction, DispatcherPriority.Normal);
    }

    public static string GetFilenameFromPath(string APath)
    {
      string LReturn = string.Empty;
      // The result is an empty string unless the path names an existing file. A directory also
      // gives an empty string.
      if (System.IO.File.Exists(APath))
      {
        var LFileInfo = new System.IO.FileInfo(APath);
        LReturn = LFileInfo.Name;
      }
      return LReturn;
    }

    public static string GetShortcutTargetFile(string shortcutFilename)
    {
      string pathOnly = System.IO.Path.GetDirectoryName(shortcutFilename);
      string filenameOnly = System.IO.Path.GetFileName(shortcutFilename);

      // A bare file name without a directory yields an empty string before the shell is created.
      if (string.IsNullOrEmpty(pathOnly) || string.IsNullOrEmpty(filenameOnly))
        return string.Empty;

      var shell = new Shell32.Shell();
      Shell32.Folder folder = shell.NameSpace(pathOnly);
      if (folder == null)
        return string.Empty;
      Shell32.FolderItem folderItem = folder.ParseName(filenameOnly);
      if (folderItem != null)
      {
        var link = (Shell32.ShellLinkObject)folderItem.GetLink;
        return link.Path;
      }

      return string.Empty;
    }

    public static bool IsLink(string shortcutFilename)
    {
      string pathOnly = System.IO.Path.GetDirectoryName(shortcutFilename);
      string filenameOnly = System.IO.Path.GetFileName(shortcutFilename);

      if (string.IsNullOrEmpty(pathOnly) || string.IsNullOrEmpty(filenameOnly))
        return false;

      var shell = new Shell32.Shell();
      Shell32.Folder folder = shell.NameSpace(pathOnly);
      if (folder == null)
        return false;
      Shell32.FolderItem folderItem = folder.ParseName(filenameOnly);
      // The result is false when the folder or the item cannot be resolved, not only when the item
      // is not a shortcut.
      return folderItem != null && folderItem.IsLink;
    }
  }
}
