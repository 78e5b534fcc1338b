/*
 * Runs the recovery logic against an in-process SqlServer on a loopback port and checks which
 * procedures and parameters reach it. Each test gets its own server, points the static SqlContext
 * at it and collects Logger lines; Dispose undoes the subscription and stops the server. Every
 * test lists first, so the first recorded call is the listing, which CallsAfterListing drops.
 * CurRecoveryView, SqlContext and Logger are static, so these tests depend on not running
 * alongside others that touch them; xUnit runs the tests of one class one after another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SqlServerStandIn;
using VMMStateRecoveryAdmin;
using Xunit;

namespace VMMRecovery.Tests
{
    public class RecoveryJobsTests : IDisposable
    {
        private readonly SqlServer server = new SqlServer();
        private readonly List<string> log = new List<string>();
        /// <summary>
        /// Two distinct GUIDs let the assertions tell the instance ID column apart from the VM ID
        /// column.
        /// </summary>
        private readonly Guid id = Guid.NewGuid();
        private readonly Guid vmId = Guid.NewGuid();

        public RecoveryJobsTests()
        {
            VMMStateRecoveryEnvironment.SqlContext = new SqlContext(this.server.ConnectionString);
            // Removing the same method group in Dispose unsubscribes, because delegates with the
            // same target and method compare equal.
            Logger.MessageLogged += this.log.Add;
        }

        public void Dispose()
        {
            Logger.MessageLogged -= this.log.Add;
            this.server.Dispose();
        }

        /// <summary>
        /// The string[] row is passed to SetRows as its single params element, so it becomes the
        /// procedure's only row. Assert.Single then requires exactly one listed object, and
        /// IsAssignableFrom requires it to be a T.
        /// </summary>
        private T ListOne<T>(RecoveryObjectType view, string procedure, params string[] row) where T : RecoveryObject
        {
            VMMStateRecoveryEnvironment.CurRecoveryView = view;
            this.server.SetRows(procedure, row);
            return Assert.IsAssignableFrom<T>(Assert.Single(VMMStateRecoveryEnvironment.GetRecoveryObjects()));
        }

        private List<Call> CallsAfterListing()
        {
            // Skip(1) drops the listing call that each test makes first, through ListOne or
            // GetRecoveryObjects.
            return this.server.Calls.Skip(1).ToList();
        }

        [Fact]
        public void ListingBuildsTheObjectsOfTheCurrentView()
        {
            var vm = this.ListOne<VirtualMachine>(RecoveryObjectType.VirtualMachine, StoredProcedures.VM.GetVMInstances,
                "vm01", "host01", this.id.ToString(), this.vmId.ToString());
            // For VMs, the third column becomes ID and the fourth becomes VMId.
            Assert.Equal(("vm01", "host01", this.id, this.vmId), (vm.Name, vm.Parent, vm.ID, vm.VMId));

            VMMStateRecoveryEnvironment.CurRecoveryView = RecoveryObjectType.Service;
            this.server.SetRows(StoredProcedures.Service.GetServiceInstances,
                new[] { "web", null, "Cloud01", this.id.ToString() },
                new[] { "db", "All Hosts", "Cloud01", this.vmId.ToString() });
            var services = VMMStateRecoveryEnvironment.GetRecoveryObjects();
            // Worked case: the row with a null second column and "Cloud01" gets Parent "Cloud01
            // [Cloud]", while the row with "All Hosts" gets "All Hosts [Hostgroup]" although its
            // cloud is also set. For services, ID comes from the fourth column.
            Assert.Equal(new[] { "Cloud01 [Cloud]", "All Hosts [Hostgroup]" }, services.Select(s => s.Parent));
            Assert.Equal(new[] { this.id, this.vmId }, services.Select(s => s.ID));
        }

        [Theory]
        [InlineData(RecoveryObjectType.Cluster, StoredProcedures.Cluster.GetClusterInstances, StoredProcedures.Cluster.ResetClusterInstanceState, "@ClusterId")]
        [InlineData(RecoveryObjectType.Host, StoredProcedures.Host.GetHostInstances, StoredProcedures.Host.ResetHostInstanceState, "@HostId")]
        public void ResetSendsItsProcedureWithTheObjectsId(RecoveryObjectType view, string listing, string reset, string parameter)
        {
            var recoveryObject = this.ListOne<RecoveryObject>(view, listing, "node01", "All Hosts", this.id.ToString(), null);
            // The factory sets ObjectType from the listing view, which is what lets the IRecovery
            // cast pick the cluster or host reset.
            Assert.Equal(view, recoveryObject.ObjectType);

            ((IRecovery)recoveryObject).Reset();

            var call = Assert.Single(this.CallsAfterListing());
            Assert.Equal(reset, call.Procedure);
            // Dictionary equality covers every key and value, so this also proves no extra
            // parameter is sent.
            Assert.Equal(new Dictionary<string, object> { [parameter] = this.id }, call.Parameters);
        }

        [Fact]
        public void ServiceRecoveryStepsSendTheServiceId()
        {
            // The third column is empty, and the service ID is taken from the fourth.
            var service = this.ListOne<Service>(RecoveryObjectType.Service, StoredProcedures.Service.GetServiceInstances,
                "web", "All Hosts", "", this.id.ToString());

            service.Reset();
            service.RemoveFromDatabase();
            service.Reassociate();
            service.RemoveFromBackupTable();

            var calls = this.CallsAfterListing();
            Assert.Equal(new[] { StoredProcedures.Service.ResetServiceInstanceState, StoredProcedures.Service.DeleteServiceInstance,
                StoredProcedures.Service.ReAssociateServiceInstance, StoredProcedures.Backup.RemoveFromBackupTable }, calls.Select(c => c.Procedure));
            // Reassociate and RemoveFromBackupTable send the same service ID under different
            // parameter names than Reset and RemoveFromDatabase.
            Assert.Equal(new[] { "@ServiceId", "@ServiceId", "@OriginalServiceId", "@OriginalVMInstanceId" }, calls.Select(c => c.Parameters.Single().Key));
            Assert.All(calls, c => Assert.Equal(this.id, c.Parameters.Single().Value));
        }

        [Fact]
        public void VirtualMachineRecoveryStepsSendTheInstanceIdAndTheView()
        {
            var vm = this.ListOne<VirtualMachine>(RecoveryObjectType.VirtualMachine, StoredProcedures.VM.GetVMInstances,
                "vm01", "host01", this.id.ToString(), this.vmId.ToString());

            vm.RemoveFromDatabase();
            VMMStateRecoveryEnvironment.CurRecoveryView = RecoveryObjectType.Service;
            // RemoveFromDatabase reads CurRecoveryView at call time. Under VirtualMachine it sends
            // @AssociateAsService "0", and after the switch to Service it sends "1", as the
            // assertions below check.
            vm.RemoveFromDatabase();
            vm.Reassociate();
            vm.RemoveFromBackupTable();

            var calls = this.CallsAfterListing();
            Assert.Equal(new[] { StoredProcedures.VM.DeleteVMInstance, StoredProcedures.VM.DeleteVMInstance,
                StoredProcedures.VM.ReAssociateVMInstance, StoredProcedures.Backup.RemoveFromBackupTable }, calls.Select(c => c.Procedure));
            // The flag arrives as the text "0", not a number, since it was sent as a text
            // parameter.
            Assert.Equal(new Dictionary<string, object> { ["@VMInstanceId"] = this.id, ["@AssociateAsService"] = "0" }, calls[0].Parameters);
            Assert.Equal("1", calls[1].Parameters["@AssociateAsService"]);
            Assert.All(calls.Skip(2), c => Assert.Equal(new Dictionary<string, object> { ["@OriginalVMInstanceId"] = this.id }, c.Parameters));
        }

        [Fact]
        public void ManualRecoveryReassociatesWithThePickedInstance()
        {
            var currentId = Guid.NewGuid();
            VMMStateRecoveryEnvironment.CurRecoveryView = RecoveryObjectType.VirtualMachine;
            // Two rows share one VM ID on different hosts. The first is reassociated with the
            // second row's instance ID.
            this.server.SetRows(StoredProcedures.VM.GetVMInstances,
                new[] { "vm01", "host01", this.id.ToString(), this.vmId.ToString() },
                new[] { "vm01", "host02", currentId.ToString(), this.vmId.ToString() });
            var vms = VMMStateRecoveryEnvironment.GetRecoveryObjects();

            ((VirtualMachine)vms[0]).ReassociateByCurrentInstance(vms[1].ID);

            var call = Assert.Single(this.CallsAfterListing());
            Assert.Equal(StoredProcedures.VM.ReAssociateVMInstanceByCurrentInstance, call.Procedure);
            Assert.Equal(new Dictionary<string, object> { ["@OriginalVMInstanceId"] = this.id, ["@CurrentVMInstanceId"] = currentId }, call.Parameters);
        }

        [Fact]
        public void NonFatalSqlErrorIsLoggedAndAnyOtherReachesTheCaller()
        {
            VMMStateRecoveryEnvironment.CurRecoveryView = RecoveryObjectType.VirtualMachine;
            this.server.SetError(StoredProcedures.VM.GetVMInstances, (int)NonFatalSQLErrors.StoredProcedureNotFound);
            this.server.SetError(StoredProcedures.Cluster.ResetClusterInstanceState, (int)NonFatalSQLErrors.Deadlock);
            var noParameters = new List<SqlParameter>();

            // StoredProcedureNotFound is non-fatal, so ExecuteReader logs the first error and
            // returns null.
            Assert.Null(VMMStateRecoveryEnvironment.SqlContext.ExecuteReader(CommandType.StoredProcedure, StoredProcedures.VM.GetVMInstances, noParameters));
            // GetRecoveryObjects hits the same error, logs the second line and returns an empty
            // list; the deadlock below logs the third.
            Assert.Empty(VMMStateRecoveryEnvironment.GetRecoveryObjects());
            VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Cluster.ResetClusterInstanceState, noParameters);
            Assert.Equal(3, this.log.Count(line => line.Contains("[Error]")));

            // The test requires 50000 and 547 not to be values of NonFatalSQLErrors, so both the
            // reader path and the non-query path must throw SqlException.
            this.server.SetError(StoredProcedures.VM.GetVMInstances, 50000);
            this.server.SetError(StoredProcedures.Cluster.ResetClusterInstanceState, 547);
            // SqlException.Number carries the error number the server sent.
            Assert.Equal(50000, Assert.Throws<SqlException>(() => VMMStateRecoveryEnvironment.GetRecoveryObjects()).Number);
            Assert.Throws<SqlException>(() => VMMStateRecoveryEnvironment.SqlContext.ExecuteNonQuery(CommandType.StoredProcedure, StoredProcedures.Cluster.ResetClusterInstanceState, noParameters));
        }
    }
}
