using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Valvilio.AMC.PerformanceCounters;
using PerformanceCounterInstaller = Valvilio.AMC.PerformanceCounters.PerformanceCounterInstaller;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Valvilio.AMC.Tests.InstallerTestsFirst", "Valvilio.AMC.Tests")]

namespace Valvilio.AMC.Tests
{
    /// <summary>
    /// On Mono a category cannot be deleted once a counter of it has an instance in the process, and
    /// the clients of the other tests keep theirs, so the installer's tests run first.
    /// </summary>
    public class InstallerTestsFirst : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            return testCollections.OrderBy(c => c.DisplayName.Contains(typeof(InstallerTests).FullName) ? 0 : 1);
        }
    }

    public class InstallerTests
    {
        [Fact]
        public void InstallCreatesTheCategoryWithItsCountersAndUninstallDeletesIt()
        {
            var installer = new Installer();
            try
            {
                installer.Install(new Hashtable());
                Assert.Equal(14, new PerformanceCounterCategory(PerformanceCounterInstaller.PerformanceCounterCategoryName).GetCounters().Length);

                installer.Uninstall(new Hashtable());
                Assert.False(PerformanceCounterCategory.Exists(PerformanceCounterInstaller.PerformanceCounterCategoryName));
            }
            finally
            {
                // The other tests in this process need the category.
                new PerformanceCounterInstaller().Install();
            }
        }
    }
}
