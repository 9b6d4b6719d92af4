/*
 * Starts the editor. It reads the command-line switches, logs on to the analyst access object and,
 * unless the user cancels the logon, opens EditorForm2 with that object and its session handle.
 * The constructor does all of the logon work and leaves its results in the static AAO and
 * AAOHandle fields. Main reads those fields right after constructing the instance, so construction
 * must come before the form is created. In mixed security mode, saved credentials are tried first,
 * and then a logon dialog repeats until a handle comes back or the user cancels. Any other mode
 * logs on once with empty credentials.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Management; //added 
using System.Threading;//added 
using Talrelor.ACQUITY;
using AAOLib;

namespace Talrelor.ACQUITY
{
    public class AcquityMethodEditor
    {
        #region member variables
        /// <summary>
        /// Identifies this editor to Logon. driverGUID picks the editor's part of a method in
        /// EditorForm2's OpenMethod and SaveMethod.
        /// </summary>
        public static string editorGUID = "{B32E5DCF-4BF0-407F-A453-983D78638ACC}";
        public static string driverGUID = "{3305D9CB-DC54-4F36-84FC-045B4679258A}";
        
        /// <summary>
        /// Shared with Main: the constructor writes the session handle here and Main passes it to
        /// the form. It stays empty when every logon attempt fails.
        /// </summary>
        private static String AAOHandle = string.Empty;
        private static AAOLib.AnalystAccessObjectClass AAO;

        private ManualResetEvent currentlyLoggingOnEvent;
        /// <summary>
        /// Set only when the logon dialog is cancelled; Main then skips the form and the process
        /// ends.
        /// </summary>
        private static bool isCanceled = false;
        private int secMode = -1;

        /// <summary>
        /// Credentials handed to Logon. In mixed mode they come from saved settings or from the
        /// write-only properties at the end of this class; in any other mode they stay empty.
        /// </summary>
        private String userName = string.Empty;
        private String password = string.Empty;
        private String domainName = string.Empty;
        private String computerName = string.Empty;
        private string userTypes = string.Empty;
        #endregion
        #region Main
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            bool clearCredentials = false;
            bool DebuggerBreak = false;

            // Switches match as case-insensitive substrings, so "-ClearCredentials" and
            // "/debuggerbreak=1" both count. An argument holding both words sets only
            // clearCredentials, because of the else.
            foreach (string arg in args)
            {
                if (arg.ToLower().Contains("clearcredentials")) clearCredentials = true;
                else if (arg.ToLower().Contains("debuggerbreak")) DebuggerBreak = true;
            }

            if (DebuggerBreak) System.Diagnostics.Debugger.Break();

            // Runs before the constructor, so cleared credentials are not tried in the logon
            // below.
            if (clearCredentials) AAORegManager.ClearCredentials();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AcquityMethodEditor acquityMethodEditor = new AcquityMethodEditor();
            // A failed logon outside mixed mode leaves isCanceled false, so the form still opens,
            // with an empty handle.
            if(!isCanceled)Application.Run(new EditorForm2(AAO,AAOHandle));
        }
        #endregion
        #region Constructor
        /// <summary>
        /// Register as a method editor,
        /// if we're secured then we need to handle login, otherwise we're good to go start editing.
        /// </summary>
        public AcquityMethodEditor()
        {
            currentlyLoggingOnEvent = new ManualResetEvent(false);
            currentlyLoggingOnEvent.Reset();
            try
            {
                // Each value name under this key is taken as a cached domain, and the resulting
                // list feeds the logon dialog's domain choices.
                RegistryKey DomainCache = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Winlogon\\DomainCache");

                String currentDomainName = System.Environment.UserDomainName;
                String currentUserName = AAORegManager.UserName;
                computerName = System.Environment.MachineName;

                String[] DomainNameCache = new String[] { string.Empty };

                if (DomainCache != null)
                {
                    // The machine name goes last. For example, values CORP and LAB on machine PC01
                    // give {CORP, LAB, PC01}; with no key, the list is just {PC01}.
                    String[] DomainValues = DomainCache.GetValueNames();
                    DomainNameCache = new String[DomainValues.Length + 1];
                    DomainValues.CopyTo(DomainNameCache, 0);
                    DomainNameCache[DomainValues.Length] = computerName;
                    DomainCache.Close();
                }
                else
                {
                    DomainNameCache[0] = computerName;
                }

                AAO = new AnalystAccessObjectClass();
                // The security mode returned here decides which of the two logon paths below runs.
                secMode = AAO.GetSecurityMode("");

                // Only mixed mode asks for credentials. Any other value logs on with empty user
                // name, password and domain.
                if (secMode == (int)AAO_ENUM_SECURITY_MODE.AAO_ENUM_SECURITY_MODE_MIXEDMODE)
                {
                    //try to use saved info
                    if (AAORegManager.IsLastUserCurrentUser)
                    {
                        userName = AAORegManager.UserName;
                        domainName = AAORegManager.Domain;
                        // The saved password is looked up by the saved domain and user, so those
                        // two must be read first.
                        password = AAORegManager.GetPass(domainName, userName);
                        try
                        {
                            TraceLog.Write(System.Diagnostics.TraceLevel.Error, "comp: " + computerName + " user: " + userName + " domain: " + domainName, "AcquityAAO");
                            AAOHandle = AAO.Logon(computerName, userName, password, domainName, editorGUID, out userTypes);
                        }
                        catch (Exception e)
                        {
                            TraceLog.WriteException(e, e.Message);
                            MessageBox.Show("Please retry with a valid Username/Password/Domain Name.", "Logon Failed", MessageBoxButtons.OK);
                        }
                    }
                    // Reached when the saved user is not the current one or the saved logon threw;
                    // either way the handle is still empty.
                    if (string.IsNullOrEmpty(AAOHandle))
                    {
                        LogonFormIM logonFormIM = new LogonFormIM();
                        // The dialog gets this instance. The Logon in the loop reads userName,
                        // password and domainName, which in this class change only through the
                        // setters below.
                        logonFormIM.SetParent(this);        
                        logonFormIM.setDomains(DomainNameCache, currentDomainName, currentUserName);                        
                        // Repeats until a Logon call returns a handle or Cancel is pressed. Each
                        // failed attempt shows a message and reopens the dialog.
                        while (AAOHandle == string.Empty && !isCanceled)
                        {
                            logonFormIM.ShowDialog();
                            if (logonFormIM.DialogResult == DialogResult.Cancel)
                            {
                                isCanceled = true;
                            }
                            else
                            {
                                try
                                {
                                    TraceLog.Write(System.Diagnostics.TraceLevel.Error, "from cache, comp: " + computerName + " user: " + userName + " domain: " + domainName, "AcquityAAO");

                                    AAOHandle = AAO.Logon(computerName, userName, password, domainName, editorGUID, out userTypes);
                                }
                                catch (Exception e)
                                {
                                    TraceLog.WriteException(e, e.Message);
                                    MessageBox.Show("Please retry with a valid Username/Password/Domain Name.", "Logon Failed", MessageBoxButtons.OK);
                                }
                            }
                        }
                        logonFormIM.Dispose();
                    }
                }
                else
                {
                    try
                    {
                        TraceLog.Write(System.Diagnostics.TraceLevel.Info, "comp: " + computerName + " user: " + userName + " domain: " + domainName, "AcquityAAO");
                        // Outside mixed mode, the credential fields are still empty here, and a
                        // failure is only logged.
                        AAOHandle = AAO.Logon(computerName, userName, password, domainName, editorGUID, out userTypes);
                    }
                    catch (Exception e)
                    {
                        TraceLog.WriteException(e, e.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including creating the access object, is logged and construction
                // ends normally, so Main still decides on isCanceled alone.
                TraceLog.WriteException(ex, ex.Message);
                //continue
            }
        }
        #endregion

        #region properties
        //moved those from the form
        public String UserName
        {
            // Setters only: nothing in this class reads these values except the Logon calls in the
            // constructor.
            set
            {
                userName = value;
            }
        }

        public String Password
        {
            set
            {
                password = value;
            }
        }

        public String DomainName
        {
            set
            {
                domainName = value;
            }
        }

        public String ComputerName
        {
            set
            {
                computerName = value;
            }
        }

        #endregion
    }
}
