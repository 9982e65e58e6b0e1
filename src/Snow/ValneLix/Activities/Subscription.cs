/*
 * Runs one step of a subscription activity. Each run loads the request activity named by
 * ActivityId and advances a small state machine kept in the static State property. Main calls
 * Initiate, then DoIt, then SaveOutputParameters, and any exception that reaches Main is logged
 * and recorded as an Error result. DoIt works out the end date and finishes older waiting
 * subscriptions of a service that is not instantiated. It then sets the next wake-up through
 * WaitUntil, sends a reminder with SendReminderMail, or ends the subscription with
 * EndSubscription, which posts to a cancel workflow endpoint. Changes to the service instance are
 * saved through DoIt's DomainContainer at the end of the run.
 */
using System;
using System.Linq;
using System.Reflection;
using Snow.ValneLix.Activities;
using Snow.ValneLix.Domain;
using System.IO;
using System.Net;
using System.Net.Mail;
using Snow.ValneLix.Domain.ActiveDirectory;
using Snow.ValneLix.DomainSettings;

namespace Snow.ValneLix.Activities
{
    /// <summary>
    /// The numeric values come from declaration order (NotStarted 0, Started 1, RemiderSent 2,
    /// Ended 3), and State stores these integers, so reordering the members changes what a stored
    /// state means.
    /// </summary>
    enum SubscriptionStates
    {
        NotStarted,
        Started,
        RemiderSent,
        Ended
    }
    /// <summary>
    /// Every member is static, so the class holds the state of a single run within the process.
    /// </summary>
    class Subscription : Activity
    {
        /// <summary>
        /// Read only when SubscriptionEndDate is unset, and it must then be greater than zero or
        /// DoIt records an Error.
        /// </summary>
        public static int SubscriptionDays { get; set; }

        /// <summary>
        /// DateTime.MinValue, the default, counts as not provided; when an end date is given it
        /// wins over SubscriptionDays.
        /// </summary>
        public static DateTime SubscriptionEndDate { get; set; }

        /// <summary>
        /// Zero or a negative value means no early wake-up for a reminder, so the first wait runs
        /// straight to the end date.
        /// </summary>
        public static int RemindUserDaysBeforeSubscriptionEnd { get; set; }

        /// <summary>
        /// DoIt casts this to SubscriptionStates; 0 is NotStarted, and any value outside 0 to 3
        /// makes DoIt throw.
        /// </summary>
        [AlvotoActivityAttributes(Value = "0")]
        public static int State { get; set; }
        
        public static string ReminderMailSubject { get; set; }

        public static string ReminderMailBody { get; set; }

        public static string ReminderMailMailFromAddress { get; set; }

        public static string ReminderMailSMTPServer { get; set; }

        /// <summary>
        /// Trailing slashes are trimmed before the cancel URL is built, so a base with or without a
        /// final '/' gives the same URL.
        /// </summary>
        public static string AlvotoRequestAPIUrl { get; set; }

        static void Main(string[] args)
        {
            try
            {
                Log(System.Diagnostics.EventLogEntryType.Information, "Program started.", typeof(Subscription));

                string absolutePath = Assembly.GetExecutingAssembly().Location;
                // When Initiate returns false, the method returns without running DoIt or saving
                // output parameters.
                if (!Initiate(args, absolutePath, typeof(Subscription)))
                {
                    return;
                }
                DoIt();

                // Reached only when DoIt returns normally, after it has changed State and other
                // static properties.
                SaveOutputParameters(typeof(Subscription));
            }
            catch (Exception ex)
            {
                // This also catches the exceptions DoIt throws on purpose, such as a missing
                // ActivityId or a state of Ended or unknown.
                Log(System.Diagnostics.EventLogEntryType.Error, "Unhandled exception: Error: " + ex.ToString(), typeof(Subscription));
                SaveResult(RequestActionStatus.Error, typeof(Subscription));
            }
        }

        private static void DoIt()
        {
            if (SubscriptionEndDate == DateTime.MinValue)
            {
                if (SubscriptionDays <= 0)
                {
                    Log(System.Diagnostics.EventLogEntryType.Error, "Subscription failure. No subscription end date or subscription length provided.", typeof(Subscription));
                    SaveResult(RequestActionStatus.Error, typeof(Subscription));
                    return;
                }
                else
                {
                    Log(System.Diagnostics.EventLogEntryType.Information, "Subscription end date not set, calculating date from now plus subscription days", typeof(Subscription));
                    // For example, with SubscriptionDays of 30 the end date becomes the current
                    // local time plus 30 days.
                    SubscriptionEndDate = DateTime.Now.AddDays(SubscriptionDays);
                }
            }
            using (DomainContainer context = new DomainContainer())
            {
                if (ActivityId <= 0)
                    throw new Exception("This activity cannot be run without an request activity in Orbitra Process Hub.");

                // Single throws when no row or more than one row has this Id, and Main's catch
                // turns that into an Error result.
                RequestActivity subscription = context.RequestActivities.Single<RequestActivity>(a => a.Id == ActivityId);

                // Check if this service should not be instanciated
                if (!subscription.ServiceInstance_Request.ServiceInstance.Service.Instanciate.HasValue || !subscription.ServiceInstance_Request.ServiceInstance.Service.Instanciate.Value)
                {
                    // Runs only when the service's Instanciate flag is null or false. It collects
                    // the user's Active instances of the same service, so their older waiting
                    // subscriptions can be finished.
                    var activeSOfSameService = subscription.ServiceInstance_Request.ServiceInstance.User.ServiceInctances.Where(si => si.Service == subscription.ServiceInstance_Request.ServiceInstance.Service && si.Status == ServiceInstanceStatus.Active);
                    foreach (var i in activeSOfSameService)
                    {
                        var requestAcitivitiesOfSameService = i.ServiceInstance_Requests.SelectMany(sir => sir.RequestActivities).ToList();
                        requestAcitivitiesOfSameService.ForEach((a) =>
                        {
                            if (a.Status == RequestActionStatus.Wait || a.Status == RequestActionStatus.Blocked)
                            {
                                // The Id check leaves the current activity alone, while the same
                                // Path picks out the matching subscription step in the other
                                // requests.
                                if (a.Path == subscription.Path && a.Id != subscription.Id)
                                {
                                    Log(System.Diagnostics.EventLogEntryType.Information, string.Format("Active subscription (request activity id: {0}) of the same service (not instantiated) disabled to not remind user or invoke cancel workflow when the subscription ends.",a.Id), typeof(Subscription));
                                    a.Status = RequestActionStatus.Finished;
                                    Utilities.SetRequestStatus(context, a);

                                    Log(System.Diagnostics.EventLogEntryType.Information, "A new subscription of this (not instantiated) service has started. This subscription is marked as complete without cancel workflow invoked.", typeof(Subscription), a.Id);

                                }
                            }
                        });
                        // Changes are saved once for each matching service instance, before the
                        // owner lookup below.
                        context.SaveChanges();

                    }
                }

                string ownerMail = "";
                try
                {
                    // Any failure here leaves ownerMail empty, which later skips the reminder mail
                    // without stopping the run.
                    ADUser owner = new ADUser(subscription.ServiceInstance_Request.ServiceInstance.User.UserID);
                    ownerMail = owner.mail;
                }
                catch(Exception ex)
                {
                    Log(System.Diagnostics.EventLogEntryType.Error, "Failed to retrieve service instance owner mail from AD. No user mails will be sent. Error: " + ex.ToString(), typeof(Subscription));
                }

                switch ((SubscriptionStates)State)
                {
                    case SubscriptionStates.NotStarted:
                        // Example: with an end date on day 30 and a reminder setting of 5,
                        // WaitUntil becomes day 25, so the next run happens in time to send the
                        // reminder.
                        if (RemindUserDaysBeforeSubscriptionEnd > 0)
                        {
                            subscription.WaitUntil = SubscriptionEndDate.AddDays(RemindUserDaysBeforeSubscriptionEnd * -1);
                            Log(System.Diagnostics.EventLogEntryType.Information, string.Format("Subscription started, end date: {0}. Reminder mail to owner will be sent {1} days before.", SubscriptionEndDate, RemindUserDaysBeforeSubscriptionEnd), typeof(Subscription));
                        }
                        else
                        {
                            subscription.WaitUntil = SubscriptionEndDate;
                            Log(System.Diagnostics.EventLogEntryType.Information, string.Format("Subscription started, end date: {0}. No reminder will be sent.", SubscriptionEndDate), typeof(Subscription));
                        }
                        SaveResult(RequestActionStatus.Wait, typeof(Subscription));
                        // Reload refetches the service instance from the database and drops
                        // in-memory changes, so only the Active status set next is applied on top
                        // of current values.
                        context.Entry(subscription.ServiceInstance_Request.ServiceInstance).Reload();
                        subscription.ServiceInstance_Request.ServiceInstance.Status = ServiceInstanceStatus.Active;
                        State = (int)SubscriptionStates.Started;
                        break;
                    case SubscriptionStates.Started:
                        if (subscription.ServiceInstance_Request.ServiceInstance.Status != ServiceInstanceStatus.Active)
                        {
                            Log(System.Diagnostics.EventLogEntryType.Information, "Service instance is not active - no action possible. Setting subscription as complete without changeing instance status.", typeof(Subscription));
                            // The status is captured before the reload and written back
                            // afterwards, so the reload cannot change it when this branch saves
                            // and returns early.
                            var serviceInstanceStatusBeforeReload = subscription.ServiceInstance_Request.ServiceInstance.Status;
                            subscription.Status = RequestActionStatus.Finished;
                            Utilities.SetRequestStatus(context, subscription);
                            State = (int)SubscriptionStates.Ended;
                            context.Entry(subscription.ServiceInstance_Request.ServiceInstance).Reload();
                            subscription.ServiceInstance_Request.ServiceInstance.Status = serviceInstanceStatusBeforeReload;
                            context.SaveChanges();
                            return;
                        }
                        // Compared with local time, matching how the end date is calculated from
                        // DateTime.Now.
                        if (SubscriptionEndDate < DateTime.Now)
                        {
                            EndSubscription(subscription);
                        }
                        else
                        {
                            SaveResult(RequestActionStatus.Wait, typeof(Subscription));
                            context.Entry(subscription.ServiceInstance_Request.ServiceInstance).Reload();
                            subscription.ServiceInstance_Request.ServiceInstance.Status = ServiceInstanceStatus.Active;
                            subscription.WaitUntil = SubscriptionEndDate;
                            // If the mail cannot be sent or there is no address, State stays
                            // Started, so the next run tries the reminder again unless the end
                            // date has passed by then.
                            if (!string.IsNullOrEmpty(ownerMail))
                            {
                                if (SendReminderMail(ownerMail))
                                {
                                    State = (int)SubscriptionStates.RemiderSent;
                                }
                            }
                            Log(System.Diagnostics.EventLogEntryType.Information, "Waiting for user to extend or end of subscription", typeof(Subscription));
                        }
                        break;
                    case SubscriptionStates.RemiderSent:
                        if (subscription.ServiceInstance_Request.ServiceInstance.Status != ServiceInstanceStatus.Active)
                        {
                            Log(System.Diagnostics.EventLogEntryType.Information, "Service instance is not active - no action possible. Setting subscription as complete without changeing instance status.", typeof(Subscription));
                            var serviceInstanceStatusBeforeReload = subscription.ServiceInstance_Request.ServiceInstance.Status;
                            subscription.Status = RequestActionStatus.Finished;
                            Utilities.SetRequestStatus(context, subscription);
                            State = (int)SubscriptionStates.Ended;
                            context.Entry(subscription.ServiceInstance_Request.ServiceInstance).Reload();
                            subscription.ServiceInstance_Request.ServiceInstance.Status = serviceInstanceStatusBeforeReload;
                            context.SaveChanges();
                            return;
                        }
                        if (SubscriptionEndDate < DateTime.Now)
                        {
                            EndSubscription(subscription);
                        }
                        else
                        {
                            SaveResult(RequestActionStatus.Wait, typeof(Subscription));
                            context.Entry(subscription.ServiceInstance_Request.ServiceInstance).Reload();
                            subscription.ServiceInstance_Request.ServiceInstance.Status = ServiceInstanceStatus.Active;
                            // Going back to NotStarted makes the next run recompute WaitUntil from
                            // the current SubscriptionEndDate, as on the first run.
                            State = (int)SubscriptionStates.NotStarted;
                            Log(System.Diagnostics.EventLogEntryType.Information, "Subscription extended, starting over from the beginning in the subscription states", typeof(Subscription));
                        }
                        break;
                    case SubscriptionStates.Ended:
                        // Reaching Ended or an unknown state throws, and Main records the run as
                        // an Error.
                        throw new Exception("Subscription state is ended - this activity should not run again.");
                    default:
                        throw new Exception("Unknown subscription state: " + State.ToString());
                }
                // Marking the instance Modified makes SaveChanges write it, including the Canceled
                // status that EndSubscription may set without saving.
                context.Entry(subscription.ServiceInstance_Request.ServiceInstance).State = System.Data.Entity.EntityState.Modified;
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Ends the subscription by calling the service's cancel workflow over HTTP, or marks the
        /// instance Canceled if there is none. The caller saves the instance. On any failure it
        /// records Error and leaves State unchanged.
        /// </summary>
        private static void EndSubscription(RequestActivity subscription)
        {
            try
            {
                // Get the cancel workflow for this service
                var cancelWorkflow = subscription.ServiceInstance_Request.ServiceInstance.Service.Service_Workflows.Select(sw => sw.Workflow).SingleOrDefault(wf => wf.Type == WorkflowType.Cancel);
                // SingleOrDefault gives null when there is no Cancel workflow and throws when
                // there are several; the catch below handles the second case.
                if (cancelWorkflow == null)
                {
                    // Failed to find a cancel workflow, set service instance as canceled but nothing more can be done without detailed knowledge about the service
                    Log(System.Diagnostics.EventLogEntryType.Error, "No cancel workflow could be found. Setting instance as canceled - but the decommission of the service needs handling", typeof(Subscription));
                    // The Canceled status is only set in memory here and is persisted by DoIt's
                    // final SaveChanges.
                    subscription.ServiceInstance_Request.ServiceInstance.Status = ServiceInstanceStatus.Canceled;

                }
                else
                {
                    // Found a cancel workflow, invoke that request
                    var url = String.Format("{0}/Subscription/User/{3}/ServiceInstance/{1}/Workflow/{2}/Checkout", AlvotoRequestAPIUrl.TrimEnd(new char[] { '/' }), subscription.ServiceInstance_Request.ServiceInstance.Id, cancelWorkflow.Id, subscription.ServiceInstance_Request.ServiceInstance.User.Id);

                    // In the url, {3} is the user's Id, {1} the instance Id and {2} the workflow
                    // Id; for example, base "X/", user 7, instance 12 and workflow 3 give
                    // "X/Subscription/User/7/ServiceInstance/12/Workflow/3/Checkout".
                    Log(System.Diagnostics.EventLogEntryType.Information, "About to post request to cancel workflow on url '" + url + "'", typeof(Subscription));
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                    // The request uses the process's Windows credentials, and its body is an empty
                    // JSON array.
                    httpWebRequest.UseDefaultCredentials = true;
                    httpWebRequest.Method = "POST";
                    httpWebRequest.ContentType = "text/json";

                    using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        string json = "[]";
                        streamWriter.Write(json);
                        streamWriter.Flush();
                        streamWriter.Close();
                    }

                    // GetResponse throws a WebException for error status codes, which the catch
                    // below records as an Error result.
                    var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                    {
                        var result = streamReader.ReadToEnd();
                    }

                    Log(System.Diagnostics.EventLogEntryType.Information, "Cancel workflow invoked", typeof(Subscription));
                }
            }
            catch(Exception ex)
            {
                Log(System.Diagnostics.EventLogEntryType.Error, "Failed to invoke cancel workflow. Error: " + ex.ToString(), typeof(Subscription));
                SaveResult(RequestActionStatus.Error, typeof(Subscription));
                return;
            }
            // Reached only after the cancel workflow post succeeds or when there is no cancel
            // workflow; both cases finish the activity and set State to Ended.
            SaveResult(RequestActionStatus.Finished, typeof(Subscription));
            State = (int)SubscriptionStates.Ended;
            Log(System.Diagnostics.EventLogEntryType.Information, "Subscription ended.", typeof(Subscription));
        }

        /// <summary>
        /// Sends the reminder as an HTML mail and returns true on success. Any exception, including
        /// a bad sender address or an SMTP failure, is logged and gives false, so the caller keeps
        /// State at Started.
        /// </summary>
        private static bool SendReminderMail(string ownerMail)
        {
            try
            {
                MailMessage eMail = new MailMessage();
                // The MailAddress constructor throws on a null or badly formed sender, and the
                // outer catch turns that into false.
                eMail.From = new MailAddress(ReminderMailMailFromAddress);
                eMail.Subject = ReminderMailSubject;
                eMail.Body = ReminderMailBody;
                eMail.To.Add(ownerMail);
                eMail.IsBodyHtml = true;


                SmtpClient smtpClient = new SmtpClient(ReminderMailSMTPServer);
                // Read mail server account credentials, if needed
                string mailRelayServiceAccountName = Settings.Instance.MailRelayServiceAccount[0];
                // A blank account name skips the database lookup and uses the process's default
                // network credentials.
                if (!string.IsNullOrWhiteSpace(mailRelayServiceAccountName))
                {
                    using (DomainContainer context = new DomainContainer())
                    {
                        try
                        {
                            // If no account or more than one has this name, Single throws and the
                            // inner catch falls back to default credentials.
                            var sa = context.ServiceAccounts.Single<ServiceAccount>(sa2 => sa2.AccountName == mailRelayServiceAccountName);
                            NetworkCredential serviceAccountCredentials = new NetworkCredential(sa.AccountName, sa.GetPassword());
                            smtpClient.Credentials = serviceAccountCredentials;
                        }
                        catch
                        {
                            Log(System.Diagnostics.EventLogEntryType.Information, "No service account with name " + mailRelayServiceAccountName + " found. Using default network credentials.", typeof(Subscription));
                            smtpClient.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                        }
                    }
                }
                else
                {
                    smtpClient.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                }

                int port;
                // A missing or non-numeric port setting leaves SmtpClient at its default port 25.
                if (int.TryParse(Settings.Instance.MailRelayPort.FirstOrDefault(), out port))
                {
                    smtpClient.Port = port;
                }
                else
                {
                    Log(System.Diagnostics.EventLogEntryType.Error, "Failed to parse value of setting 'MailRelayPort' as a integer value. Using default value ('25').", typeof(Subscription));
                }

                bool enableSsl;
                // Only "true" or "false", in any case, parses here; anything else leaves SSL off,
                // the SmtpClient default.
                if (bool.TryParse(Settings.Instance.MailRelayEnableSSL.FirstOrDefault(), out enableSsl))
                {
                    smtpClient.EnableSsl = enableSsl;
                }
                else
                {
                    Log(System.Diagnostics.EventLogEntryType.Error, "Failed to parse value of setting 'MailRelayEnableSSL' as a boolean value. Using default value ('false').", typeof(Subscription));
                }

                // Send blocks until the server accepts or rejects the mail, and any failure goes
                // to the outer catch.
                smtpClient.Send(eMail);

                Log(System.Diagnostics.EventLogEntryType.Information, "Successfully sent reminder mail to " + ownerMail, typeof(Subscription));
                return true;
            }
            catch (Exception ex)
            {
                Log(System.Diagnostics.EventLogEntryType.Error, "Failed to send reminder mail to " + ownerMail + ". Error: " + ex.ToString(), typeof(Subscription));
                return false;
            }
        }
    }
}
