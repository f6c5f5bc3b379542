/*
 * Handles folders the launcher cannot write to. One path explains the permission problem and
 * offers to restart the launcher through EntryPoint.Restart. The other asks the user for consent,
 * creates the listed directories and grants the current Windows user full control on each,
 * inherited by subfolders and files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows;
using ARModLauncher.Models;
using Panuon.UI.Silver;

namespace ARModLauncher
{
    internal class DirectoryPermissionUtilities
    {
        /// <summary>
        /// 提示权限不足，并询问是否重启以修复
        /// </summary>
        public static void LaunchPermissionFixer(Options options)
        {
            // The text is shown first as a warning box whose answer is not read, then again in an
            // Ask window. Only a Yes from that window restarts the launcher, with true as the
            // second argument.
            var msg = string.Format(Properties.Resources.Error_InsufficientPermission + "\n");
            msg += Properties.Resources.Error_ProbableReason;
            msg += Properties.Resources.Error_ProblemFixes + "\n";
            msg += Properties.Resources.Error_ProblemAutoFix; //问题描述
            App.ShowMessageBox(msg, MessageBoxIcon.Warning, MessageBoxButton.YesNo);

            var msgResult = App.CreateMessageWindow(new AutoFixInfo(Properties.Resources.Message_DefaultTitle, msg, "", Properties.Resources.Message_DefaultButtonContent, Properties.Resources.Message_DefaultButtonNoContent, false, true, null, LauncherFixer.MsgType.Ask));
            if (msgResult == MessageBoxResult.Yes)
            {
                EntryPoint.Restart(options, true);
            }
        }

        public static bool AllowAccess(IEnumerable<string> paths)
        {
            // The identity is disposed at method end. Its SID is required because the access rule
            // is granted to it. Because paths is enumerated three times, a one-shot sequence would
            // be empty on the later passes.
            using var userInstance = WindowsIdentity.GetCurrent();
            //获取一个UserID对象
            var user = userInstance.User;
            if (user is null) throw new InvalidOperationException("Unexpected anonymous user");
            var msgBoxText = Properties.Resources.Error_ChangingFolderProperty + string.Format(Properties.Resources.Error_AcquiringFolderPermission, userInstance.Name);
            foreach (var path in paths)
            {
                msgBoxText += $"\r\n";
                msgBoxText += $"{path}";
            }
            // Any answer other than OK, including closing the box, returns false without touching
            // the disk.
            if (App.ShowMessageBox(msgBoxText, MessageBoxIcon.Question, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return false;

            //创建目录
            foreach (var path in paths) Directory.CreateDirectory(path);

            // The directories are created first because GetAccessControl needs an existing
            // directory; CreateDirectory leaves existing folders as they are.
            AllowAccess(user, paths);

            return true;
        }

        private static void AllowAccess(IdentityReference identity, IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                var directory = new DirectoryInfo(path);

                var acl = directory.GetAccessControl();
                var rule = new FileSystemAccessRule(
                    identity,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow);
                // The rule is added to the existing ACL rather than replacing it. Any exception
                // from SetAccessControl propagates out of the public AllowAccess.
                acl.AddAccessRule(rule);
                directory.SetAccessControl(acl);
            }
        }
    }
}
