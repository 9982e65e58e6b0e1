/*
 * Loads, stores and reports the state of one request activity that a console activity program
 * runs. Initiate must come first: it reads the request activity id from the first argument, keeps
 * it in the static ActivityId, and fills the activity type's own public static properties from the
 * stored parameters or from attribute defaults. SaveOutputParameters and SaveResult later load
 * that same activity again by ActivityId, each in its own context. The first writes every property
 * back as text, and the second sets the status of the activity and its request. Log writes
 * timestamped lines to standard output.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Snow.ValneLix.Domain;

namespace Snow.ValneLix.Activities
{
    /// <summary>
    /// Gives a public static property of an activity its default value, used when the request
    /// activity has no stored value for it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class AlvotoActivityAttributes : Attribute
    {
        /// <summary>
        /// The default as invariant text. It is converted the same way as a stored value, and null
        /// means there is no default.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Base of the activities that the hub starts with the id of a request activity. The public
    /// static properties that an activity type declares are its parameters, stored per request
    /// activity as invariant text.
    /// </summary>
    class Activity
    {
        /// <summary>
        /// Set only by Initiate, and only once the activity has been found. Until then it holds 0,
        /// so an early Log call reports id 0.
        /// </summary>
        public static int ActivityId { get; set; }

        /// <summary>
        /// Returns false after logging an error, with nothing changed, when the first argument is
        /// missing, is not an integer, or names no request activity.
        /// </summary>
        protected static bool Initiate(string[] args, string absolutePath, Type activityType)
        {
            int activityId;
            // Only args[0] counts: "1" gives 1, while "abc" or an empty args array fails.
            if (args.Length == 0 || !int.TryParse(args[0], out activityId))
            {
                Log(EventLogEntryType.Error, "The first argument must be the id of a request activity.", activityType);
                return false;
            }
            using (DomainContainer context = new DomainContainer())
            {
                RequestActivity activity = context.RequestActivities.SingleOrDefault(a => a.Id == activityId);
                if (activity == null)
                {
                    Log(EventLogEntryType.Error, "No request activity with this id.", activityType, activityId);
                    return false;
                }
                // Set only after the activity is known to exist, so the Single calls in the later
                // save methods find it.
                ActivityId = activityId;
                foreach (PropertyInfo property in Parameters(activityType))
                {
                    AlvotoActivityAttributes attribute = property.GetCustomAttribute<AlvotoActivityAttributes>();
                    // A stored value wins over the attribute default. For example,
                    // SubscriptionDays stored as "30" gives "30", and with no row and a default of
                    // "0" it gives "0". Two stored rows with the same name make SingleOrDefault
                    // throw.
                    string value = activity.Parameters.Where(p => p.Name == property.Name).Select(p => p.Value).SingleOrDefault() ?? attribute?.Value;
                    // The text is converted with the invariant culture, so "30" becomes int 30.
                    // With no value, a value type gets its zero default and a reference type gets
                    // null, so no value survives from before.
                    property.SetValue(null, value != null ? Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture)
                        : property.PropertyType.IsValueType ? Activator.CreateInstance(property.PropertyType) : null);
                }
            }
            return true;
        }

        /// <summary>
        /// Writes back every declared parameter, input or output alike, and adds rows for names
        /// that have none. All rows are committed in one SaveChanges.
        /// </summary>
        protected static void SaveOutputParameters(Type activityType)
        {
            using (DomainContainer context = new DomainContainer())
            {
                // Single throws unless Initiate succeeded earlier in this process and set
                // ActivityId.
                RequestActivity activity = context.RequestActivities.Single(a => a.Id == ActivityId);
                foreach (PropertyInfo property in Parameters(activityType))
                {
                    ActivityParameter parameter = activity.Parameters.SingleOrDefault(p => p.Name == property.Name);
                    if (parameter == null)
                    {
                        parameter = new ActivityParameter { Name = property.Name };
                        activity.Parameters.Add(parameter);
                    }
                    // Uses invariant text, matching how Initiate reads it back; an int 2 is stored
                    // as "2".
                    parameter.Value = Convert.ToString(property.GetValue(null), CultureInfo.InvariantCulture);
                }
                context.SaveChanges();
            }
        }

        protected static void SaveResult(RequestActionStatus status, Type activityType)
        {
            using (DomainContainer context = new DomainContainer())
            {
                RequestActivity activity = context.RequestActivities.Single(a => a.Id == ActivityId);
                // Must come before SetRequestStatus, which reads the activity's new status to
                // decide the request's status.
                activity.Status = status;
                Utilities.SetRequestStatus(context, activity);
                context.SaveChanges();
            }
        }

        protected static void Log(EventLogEntryType type, string message, Type activityType)
        {
            Log(type, message, activityType, ActivityId);
        }

        protected static void Log(EventLogEntryType type, string message, Type activityType, int activityId)
        {
            // The entry type is printed only as a label; nothing goes to an event log. The tests
            // read these lines from standard output.
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}: {4}", DateTime.Now, type, activityType.Name, activityId, message);
        }

        private static PropertyInfo[] Parameters(Type activityType)
        {
            // DeclaredOnly limits the set to the concrete activity type's own public static
            // properties, so the base class's ActivityId is never treated as a parameter.
            return activityType.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
        }
    }
}
