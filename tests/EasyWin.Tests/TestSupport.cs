using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// The stand-ins' state lives in environment variables of this process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyWin.Tests
{
    // MainForm's own (private) members, called as the program calls them.
    static class Priv
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        // target: an object, or a Type for a static member.
        public static object Call(object target, string name, params object[] args)
        {
            Type t = target as Type ?? target.GetType();
            foreach (MethodInfo m in t.GetMethods(All))
            {
                // The first method with this name and argument count wins. Overloads with the same
                // count are not told apart by type.
                if (m.Name != name || m.GetParameters().Length != args.Length) continue;
                try { return m.Invoke(target is Type ? null : target, args); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            }
            throw new MissingMethodException(t.Name, name);
        }

        public static T Get<T>(object target, string name)
        {
            Type t = target as Type ?? target.GetType();
            object inst = target is Type ? null : target;
            FieldInfo f = t.GetField(name, All);
            if (f != null) return (T)f.GetValue(inst);
            // A field is tried first, then a property. A missing property throws
            // NullReferenceException.
            return (T)t.GetProperty(name, All).GetValue(inst, null);
        }
    }

    // Own copies of the stand-ins' state for one test (stubs/ seeds a missing state file), run in its own folder:
    // drive letters do not exist here, so "E:\x" is a file of that name in the current folder.
    sealed class Stand : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "easywin-test-" + Guid.NewGuid().ToString("N"));
        readonly string cwd = Environment.CurrentDirectory;

        public Stand()
        {
            Directory.CreateDirectory(Dir);
            // This changes the whole process's current folder, which is one reason tests run one
            // at a time.
            Environment.CurrentDirectory = Dir;
            Environment.SetEnvironmentVariable("EASYWIN_DISKS", Path.Combine(Dir, "disks.json"));
            Environment.SetEnvironmentVariable("EASYWIN_BCD", Path.Combine(Dir, "bcd.json"));
            // Redirects ProgramData so state files land inside the test folder.
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Dir, "ProgramData"));
        }

        public static string Repo
        {
            get
            {
                string d = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
                return d;
            }
        }

        public void Dispose()
        {
            // The current folder is restored before the delete, because a folder that is current
            // cannot be deleted on Windows.
            Environment.CurrentDirectory = cwd;
            // Delete failures, such as a file still open, are ignored.
            try { Directory.Delete(Dir, true); } catch { }
        }
    }
}
