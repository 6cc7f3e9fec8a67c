/*
 * Builds a job's instruction from its component's own instruction plus data piped from upstream
 * components, writes to the event log and sends HTML mail. ComputeInstructionForJob is called by
 * CreateWorkerAndSetInstruction, and the log helpers serve every handler. One SendNotification
 * overload reads its settings from appSettings and sends synchronously; the other takes them as
 * arguments and sends asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Text;
using System.Net;
using System.Net.Mail;

using DO.Workflows;
using BLL.Workflows;

namespace BLL.Workers
{
    public partial class JobDispatcherService
    {
        /// <summary>
        /// Returns null when the component has no instruction. Otherwise it applies each upstream
        /// component's converters to that instruction and returns the result.
        /// </summary>
        private InstructionBase ComputeInstructionForJob(Job job)
        {
            Run tmpRun = WorkflowManager.GetRunByJob(job.JobID);
            WorkflowDesign tmpDesign = WorkflowManager.GetWorkflow(tmpRun.WorkflowID);
            WorkflowComponentBase tmpComponent = tmpDesign.Components[job.ComponentID];
            
            InstructionBase tmpInstruction = tmpComponent.Instruction;

            // Upstream components are those whose success or failure connector list contains this
            // component. Example: A to C on success and B to C on failure give [A, B]; A linked to
            // C both ways still appears once.
            List<WorkflowComponentBase> tmpFeedingComponents = new List<WorkflowComponentBase>();
            if (tmpDesign.SuccessConnectors != null && tmpDesign.SuccessConnectors.Count > 0)
            {
                // Connectors are keyed by source component, and each value lists its targets.
                foreach (Guid tmpComponentGuid in tmpDesign.SuccessConnectors.Keys)
                {
                    if (tmpDesign.SuccessConnectors[tmpComponentGuid].Contains(job.ComponentID))
                    {
                        WorkflowComponentBase tmpFeedingComponent = tmpDesign.Components[tmpComponentGuid];
                        if (!tmpFeedingComponents.Contains(tmpFeedingComponent)) 
                            tmpFeedingComponents.Add(tmpFeedingComponent);
                    }
                }
            }
            if (tmpDesign.FailureConnectors != null && tmpDesign.FailureConnectors.Count > 0)
            {
                foreach (Guid tmpComponentGuid in tmpDesign.FailureConnectors.Keys)
                {
                    if (tmpDesign.FailureConnectors[tmpComponentGuid].Contains(job.ComponentID))
                    {
                        WorkflowComponentBase tmpFeedingComponent = tmpDesign.Components[tmpComponentGuid];
                        if (!tmpFeedingComponents.Contains(tmpFeedingComponent)) 
                            tmpFeedingComponents.Add(tmpFeedingComponent);
                    }
                }
            }

            if (tmpInstruction != null)
            {
                if (tmpFeedingComponents.Count > 0)
                {
                    foreach (WorkflowComponentBase tmpFeedingComponent in tmpFeedingComponents)
                    {
                        // Converters are looked up as DataPipeConverters[source][target]; an
                        // upstream component with none contributes nothing.
                        if (tmpDesign.DataPipeConverters != null &&
                            tmpDesign.DataPipeConverters.ContainsKey(tmpFeedingComponent.ComponentID) &&
                            tmpDesign.DataPipeConverters[tmpFeedingComponent.ComponentID].ContainsKey(tmpComponent.ComponentID))
                        {
                            // Output of the upstream component's job within this same run.
                            ResultBase tmpPreviousOutput = WorkflowManager.GetJobOutputByComponent(tmpFeedingComponent.ComponentID, tmpRun.RunID);
                            List<CodeFieldMapper> tmpConverters = tmpDesign.DataPipeConverters[tmpFeedingComponent.ComponentID][tmpComponent.ComponentID];
                            // Passed by ref, so UpdateJobInstruction may replace the instruction
                            // that is returned.
                            WorkflowManager.UpdateJobInstruction(ref tmpInstruction, tmpPreviousOutput, tmpConverters.ToArray());
                        }
                    }
                }
                return tmpInstruction;
            }
            return null;
        }

        private void LogErrorMessage(string msg)
        {
            // Both log helpers need _Log, which RegisterEventLog sets in the constructor.
            _Log.WriteEntry(msg, EventLogEntryType.Error);
        }

        private void LogInfo(string msg)
        {
            _Log.WriteEntry(msg, EventLogEntryType.Information);
        }

        /// <summary>
        /// Recipients come from SendToEmailAddress; when that key is absent or empty nothing is
        /// sent.
        /// </summary>
        private void SendNotification(string msg, string subj, string source)
        {
            try
            {
                string tmpToAddress = string.Empty;
                if (ExistInConfigFile("SendToEmailAddress")) tmpToAddress = ConfigurationManager.AppSettings.Get("SendToEmailAddress");
                if (!string.IsNullOrEmpty(tmpToAddress))
                {
                    string[] tmpToAddresses = tmpToAddress.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // bool.Parse throws when RequireAuthentication or EnableSSL is missing or not
                    // true or false; the catch logs it and no mail goes out.
                    bool tmpRequireAuthentication = bool.Parse(ConfigurationManager.AppSettings.Get("RequireAuthentication"));
                    bool tmpEnableSSL = bool.Parse(ConfigurationManager.AppSettings.Get("EnableSSL"));
                    string tmpSMTPServerName = ConfigurationManager.AppSettings.Get("SmtpServer");

                    MailMessage MyMailMessage = new MailMessage();
                    // Sender is WorkflowService at the current user's domain name with .com
                    // appended.
                    MyMailMessage.From = new MailAddress("WorkflowService@" + Environment.UserDomainName + ".com");
                    MyMailMessage.Subject = subj;
                    foreach (string tmpAddress in tmpToAddresses)
                        MyMailMessage.To.Add(new MailAddress(tmpAddress));
                    StringBuilder sb = new StringBuilder();
                    // Body is the source in bold, a rule, then the message, sent as HTML.
                    sb.Append("<b>" + source + "</b>");
                    sb.Append("<hr/>");
                    sb.Append(msg);
                    MyMailMessage.Body = sb.ToString();
                    MyMailMessage.IsBodyHtml = true;
                    MyMailMessage.Priority = MailPriority.High;

                    SmtpClient MySmtpClient = new SmtpClient(tmpSMTPServerName);

                    //if Server requires authentication, otherwise omit these lines
                    if (tmpRequireAuthentication)
                    {
                        string tmpUserName = ConfigurationManager.AppSettings.Get("EmailUserName");
                        string tmpPassword = ConfigurationManager.AppSettings.Get("EmailPassword");
                        MySmtpClient.Credentials = new System.Net.NetworkCredential(tmpUserName, tmpPassword);
                    }
                    MySmtpClient.EnableSsl = tmpEnableSSL;

                    // Synchronous send: SMTP failures throw here and are logged by the catch.
                    MySmtpClient.Send(MyMailMessage);
                }
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }

        }

        /// <summary>
        /// ccAddresses may be null or empty. Every entry in toAddresses must parse as an address,
        /// or the MailAddress constructor throws and nothing is sent.
        /// </summary>
        private void SendNotification(string smtpServer, bool enableSSL, bool requireAuthentication, string userID,
            string password, string fromAddr, string[] toAddresses, string[] ccAddresses, string subj, string body)
        {
            try
            {
                MailMessage myMailMessage = new MailMessage();
                myMailMessage.From = new MailAddress(fromAddr);
                foreach (string toAddress in toAddresses)
                    myMailMessage.To.Add(new MailAddress(toAddress));
                if (ccAddresses != null && ccAddresses.Length > 0)
                {
                    foreach (string mccAddress in ccAddresses)
                        myMailMessage.CC.Add(new MailAddress(mccAddress));
                }
                myMailMessage.Subject = subj;
                myMailMessage.Body = body;
                myMailMessage.Priority = MailPriority.High;
                myMailMessage.IsBodyHtml = true;

                SmtpClient mySmtpClient = new SmtpClient(smtpServer);
                if (requireAuthentication)
                {
                    mySmtpClient.Credentials = new System.Net.NetworkCredential(userID, password);
                }
                if (enableSSL)
                {
                    mySmtpClient.EnableSsl = true;
                }

                // SendAsync returns before delivery, so failures during sending come through the
                // client's SendCompleted event, not this catch. Only errors while building the
                // message or starting the send reach it.
                mySmtpClient.SendAsync(myMailMessage, null);
            }
            catch (Exception tmpEx)
            {
                LogErrorMessage(tmpEx.ToString());
                LogErrorMessage(tmpEx.StackTrace);
            }
        }
    }
}
