/*
 * Maps the hub's domain database onto Entity Framework 6 over SQLite. DomainContainer exposes
 * request activities, service accounts and settings. The other entities are reached from these
 * through virtual navigation properties. DomainConfiguration registers the SQLite provider and
 * switches off database initialization, so the schema has to exist already.
 * Utilities.SetRequestStatus keeps a request's status in step with the activity just changed,
 * inside the caller's context, and the caller saves.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Linq;

namespace Snow.ValneLix.Domain
{
    /// <summary>
    /// The hub's domain database. Its tables are made from db/schema.sql; this context never
    /// creates or migrates them.
    /// </summary>
    public class DomainContainer : DbContext
    {
        /// <summary>
        /// Uses the connection string named DomainContainer from the application configuration.
        /// </summary>
        public DomainContainer() : base("name=DomainContainer")
        {
        }

        /// <summary>
        /// Only three sets are exposed. Services, instances, users and workflows are reached by
        /// navigating from a request activity.
        /// </summary>
        public virtual DbSet<RequestActivity> RequestActivities { get; set; }
        public virtual DbSet<ServiceAccount> ServiceAccounts { get; set; }
        public virtual DbSet<Setting> Settings { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, EF6 would look up plural table names. With it, each table is named
            // like its class, such as RequestActivity, ServiceInstance_Request or User, which are
            // the names the SQL schema and the tests use.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }

    /// <summary>
    /// Registers the SQLite provider for EF6, found by EF6 beside the context.
    /// </summary>
    public class DomainConfiguration : DbConfiguration
    {
        public DomainConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            // EF6 needs provider services, not just a factory, to build SQL. They are taken from
            // the EF6 SQLite factory and registered under the System.Data.SQLite invariant name.
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            // A null initializer means EF6 never creates, checks or migrates the database. A
            // missing table shows up only as a failing query.
            SetDatabaseInitializer<DomainContainer>(null);
        }
    }

    /// <summary>
    /// Stored as integers in declaration order: Wait 0, Blocked 1, Finished 2 and Error 3. The
    /// tests hard-code these numbers, so reordering changes what stored rows mean.
    /// </summary>
    public enum RequestActionStatus
    {
        Wait,
        Blocked,
        Finished,
        Error
    }

    /// <summary>
    /// Stored as Active 0 and Canceled 1.
    /// </summary>
    public enum ServiceInstanceStatus
    {
        Active,
        Canceled
    }

    public enum WorkflowType
    {
        Cancel
    }

    public class RequestActivity
    {
        public int Id { get; set; }
        public RequestActionStatus Status { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Null when no wake-up time is set.
        /// </summary>
        public DateTime? WaitUntil { get; set; }
        public virtual ServiceInstance_Request ServiceInstance_Request { get; set; }
        /// <summary>
        /// Each parameter row is a name and a text value; activity code expects at most one row per
        /// name.
        /// </summary>
        public virtual ICollection<ActivityParameter> Parameters { get; set; }
    }

    /// <summary>
    /// A parameter value of a request activity, stored as invariant text.
    /// </summary>
    public class ActivityParameter
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class ServiceInstance_Request
    {
        public int Id { get; set; }
        public RequestActionStatus Status { get; set; }
        public virtual ServiceInstance ServiceInstance { get; set; }
        public virtual ICollection<RequestActivity> RequestActivities { get; set; }
    }

    public class ServiceInstance
    {
        public int Id { get; set; }
        public ServiceInstanceStatus Status { get; set; }
        public virtual Service Service { get; set; }
        public virtual User User { get; set; }
        public virtual ICollection<ServiceInstance_Request> ServiceInstance_Requests { get; set; }
    }

    public class Service
    {
        public int Id { get; set; }
        /// <summary>
        /// Nullable, so the column can also hold no value; the tests set it to true or false.
        /// </summary>
        public bool? Instanciate { get; set; }
        public virtual ICollection<Service_Workflow> Service_Workflows { get; set; }
    }

    public class Service_Workflow
    {
        public int Id { get; set; }
        public virtual Workflow Workflow { get; set; }
    }

    public class Workflow
    {
        public int Id { get; set; }
        public WorkflowType Type { get; set; }
    }

    public class User
    {
        public int Id { get; set; }
        /// <summary>The account name of the user in the directory.</summary>
        public string UserID { get; set; }
        public virtual ICollection<ServiceInstance> ServiceInctances { get; set; }
    }

    public class ServiceAccount
    {
        public int Id { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }

        public string GetPassword()
        {
            return Password;
        }
    }

    public class Setting
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public static class Utilities
    {
        /// <summary>
        /// Brings the request that holds the activity in line with it: Finished once all its
        /// activities are Finished, else the status of an activity that is not. The caller saves.
        /// </summary>
        public static void SetRequestStatus(DomainContainer context, RequestActivity activity)
        {
            ServiceInstance_Request request = activity.ServiceInstance_Request;
            // The collection includes this activity itself. For example, with activities at Wait
            // and Finished, changing one to Error makes the request Error. Once every activity is
            // Finished, the request becomes Finished. If this activity is Finished but another is
            // not, the request keeps its current status.
            if (request.RequestActivities.All(a => a.Status == RequestActionStatus.Finished))
                request.Status = RequestActionStatus.Finished;
            else if (activity.Status != RequestActionStatus.Finished)
                request.Status = activity.Status;
        }
    }
}
