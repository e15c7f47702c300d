/*
 * Registers or removes a per-user Task Scheduler task that runs a program with Argument when that
 * user signs in. It talks to the late-bound Schedule.Service COM object through dynamic calls.
 * Enabling first copies the staged executable into a folder under Program Files, naming the copy
 * by its SHA-256, and points the task at that copy. The folder and the copy are owned by
 * Administrators, cut off from inheritance and open only to Administrators and LocalSystem. Their
 * path and security are rechecked before the copy is used.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

internal static class WindowsStartup
{
    internal const string Argument = "--at-sign-in";
    private static readonly SecurityIdentifier Administrators =
        new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier LocalSystem =
        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
    /// <summary>
    /// Task Scheduler enumeration values, passed as plain ints because the COM object is
    /// late-bound.
    /// </summary>
    private const int LogonTrigger = 9;
    private const int ExecAction = 0;
    private const int InteractiveToken = 3;
    private const int HighestAvailable = 1;
    private const int CreateOrUpdate = 6;
    private const int DontAddPrincipalAce = 16;
    private const int IgnoreNewInstance = 2;
    /// <summary>
    /// The scheduler raises this HRESULT when the named task is absent; the reads and deletes below
    /// treat it as "not registered".
    /// </summary>
    private const int TaskNotFound = unchecked((int)0x80070002);

    /// <summary>
    /// Returns false when the task is missing; any other COM failure propagates to the caller.
    /// </summary>
    internal static bool IsEnabled()
    {
        dynamic service = Connect();
        dynamic folder = service.GetFolder("\\");
        try
        {
            return folder.GetTask(TaskName()).Enabled;
        }
        catch (COMException exception) when (exception.HResult == TaskNotFound)
        {
            return false;
        }
    }

    /// <summary>
    /// Disabling deletes the task, and a task that is already gone is not an error; the installed
    /// copy stays. Enabling rebuilds the whole definition and overwrites any task with the same
    /// name.
    /// </summary>
    internal static void SetEnabled(bool enabled, string stagedExecutable)
    {
        dynamic service = Connect();
        dynamic folder = service.GetFolder("\\");
        string name = TaskName();
        if (!enabled)
        {
            try { folder.DeleteTask(name, 0); }
            catch (COMException exception) when (exception.HResult == TaskNotFound) { }
            return;
        }

        // The same SID becomes the principal, the logon-trigger filter and the registration user,
        // so the task runs only at this account's sign-in, in its interactive session.
        string userSid = UserSid();
        // Installing before the definition is built means a copy or permission failure throws
        // before anything is registered.
        string installedExecutable = InstallExecutable(stagedExecutable);
        dynamic definition = service.NewTask(0);
        definition.RegistrationInfo.Description =
            "Starts Remoto in the notification area when this Windows account signs in.";
        definition.Principal.UserId = userSid;
        definition.Principal.LogonType = InteractiveToken;
        definition.Principal.RunLevel = HighestAvailable;
        definition.Settings.MultipleInstances = IgnoreNewInstance;
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        // "PT0S" is a zero ISO 8601 duration, which Task Scheduler treats as no time limit.
        definition.Settings.ExecutionTimeLimit = "PT0S";
        dynamic logonTrigger = definition.Triggers.Create(LogonTrigger);
        logonTrigger.UserId = userSid;
        dynamic action = definition.Actions.Create(ExecAction);
        action.Path = installedExecutable;
        action.Arguments = Argument;
        action.WorkingDirectory = Path.GetDirectoryName(installedExecutable);
        // The flags 6|16 create or update the task without adding an access entry for the
        // principal. The SDDL descriptor makes the task owned by Administrators and grants full
        // access only to SYSTEM and Administrators.
        folder.RegisterTaskDefinition(name, definition, CreateOrUpdate | DontAddPrincipalAce, userSid, null,
            InteractiveToken, "O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)");
    }

    private static dynamic Connect()
    {
        Type type = Type.GetTypeFromProgID("Schedule.Service", true);
        dynamic service = Activator.CreateInstance(type);
        service.Connect();
        return service;
    }

    /// <summary>
    /// Embedding the SID gives each account its own task in the root folder.
    /// </summary>
    private static string TaskName() => "Remoto - " + UserSid();

    private static string UserSid()
    {
        using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) return Platform.Sid(identity);
    }

    private static string InstallExecutable(string stagedExecutable)
    {
        string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        // A result that is not rooted is refused, so the copy never lands relative to the working
        // directory.
        if (!Path.IsPathRooted(programFiles))
            throw new IOException("The Program Files folder is unavailable.");
        string directoryPath = Path.Combine(programFiles, "Remoto Startup");
        DirectorySecurity directorySecurity = new DirectorySecurity();
        Protect(directorySecurity, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        // The descriptor is applied only if the folder is newly created. An existing folder keeps
        // its own ACL, which is why the checks follow.
        DirectoryInfo directory = Directory.CreateDirectory(directoryPath, directorySecurity);
        CheckPath(directory);
        CheckSecurity(directory.GetAccessControl(
            AccessControlSections.Access | AccessControlSections.Owner));
        // The bytes that are hashed for the name are the same bytes written to disk, so the name
        // identifies the content.
        byte[] staged = File.ReadAllBytes(stagedExecutable);
        using (SHA256 algorithm = SHA256.Create())
        {
            byte[] identity = algorithm.ComputeHash(staged);
            // The hash becomes 64 uppercase hex digits with the dashes removed. A different build
            // gets a new file, while an identical build reuses the existing copy.
            string path = Path.Combine(directoryPath,
                "Remoto-" + BitConverter.ToString(identity).Replace("-", "") + ".exe");
            // An existing copy is not rewritten; the checks and re-hash below verify it instead.
            if (!File.Exists(path))
            {
                FileSecurity fileSecurity = new FileSecurity();
                Protect(fileSecurity, InheritanceFlags.None);
                StartupUpdate.InstallExecutable(path, staged, fileSecurity);
            }
            FileInfo file = new FileInfo(path);
            CheckPath(file);
            CheckSecurity(file.GetAccessControl(
                AccessControlSections.Access | AccessControlSections.Owner));
            // Re-hashing the file on disk catches content that no longer matches the staged bytes,
            // and enabling then fails with IOException.
            using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!Transport.Matches(identity, algorithm.ComputeHash(stream)))
                    throw new IOException("The Remoto startup executable does not match this version.");
            }
            return path;
        }
    }

    /// <summary>
    /// The entries that would be inherited are dropped rather than copied. The directory's grants
    /// flow on to child folders and files, while the file's grants pass on nothing.
    /// </summary>
    private static void Protect(FileSystemSecurity security, InheritanceFlags inheritance)
    {
        security.SetOwner(Administrators);
        security.SetAccessRuleProtection(true, false);
        foreach (SecurityIdentifier identity in new[] { Administrators, LocalSystem })
            security.AddAccessRule(new FileSystemAccessRule(identity,
                FileSystemRights.FullControl, inheritance, PropagationFlags.None,
                AccessControlType.Allow));
    }

    /// <summary>
    /// Rejects junctions and symbolic links, so the checked path is the real folder or file.
    /// </summary>
    private static void CheckPath(FileSystemInfo path)
    {
        if ((path.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Invalid Remoto startup path.");
    }

    /// <summary>
    /// GetAccessRules(true, true) returns explicit and inherited rules alike. Any rule, allow or
    /// deny, naming another account throws, as does an unprotected DACL or a foreign owner.
    /// </summary>
    private static void CheckSecurity(FileSystemSecurity security)
    {
        SecurityIdentifier owner = (SecurityIdentifier)security.GetOwner(typeof(SecurityIdentifier));
        if (!security.AreAccessRulesProtected ||
            (owner != Administrators && owner != LocalSystem))
            throw new UnauthorizedAccessException("The Remoto startup path is not protected.");
        foreach (FileSystemAccessRule rule in
            security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.IdentityReference != Administrators &&
                rule.IdentityReference != LocalSystem)
                throw new UnauthorizedAccessException(
                    "The Remoto startup path has unexpected permissions.");
        }
    }
}
