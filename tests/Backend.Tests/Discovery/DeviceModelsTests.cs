/*
 * Checks the DeviceModels name table and the DiscoverableDevice subclasses it maps to: lookup by
 * name, one instance of each mapped type with its flags and drive counts, and the links one model
 * builds from its server, device code and culture. Each type in ModelNames is created through its
 * parameterless constructor, so a mapped type without one fails here.
 */
using System;
using System.Linq;
using BriroTor;
using Xunit;

namespace Backend.Tests.Discovery
{
    /// <summary>
    /// Job 23: the device models, their facts and dashboard links.
    /// </summary>
    public class DeviceModelsTests
    {
        [Fact]
        public void Job23_ModelsByNameWithTheirFactsAndLinks()
        {
            Assert.True(DeviceModels.IsKnownDeviceModel("WDMyCloudEX2"));
            // Lookup is case-sensitive, and empty or null names are reported as unknown.
            Assert.False(DeviceModels.IsKnownDeviceModel("wdmycloudex2") || DeviceModels.IsKnownDeviceModel("") || DeviceModels.IsKnownDeviceModel(null));
            Assert.Equal(typeof(MyCloudEX2), DeviceModels.GetDeviceType("WDMyCloudEX2"));
            // The empty name maps to object while an unlisted name gives null, so callers have to
            // tell these two results apart.
            Assert.Equal(typeof(object), DeviceModels.GetDeviceType(""));
            Assert.Null(DeviceModels.GetDeviceType("Other"));

            foreach (Type type in DeviceModels.ModelNames.Values)
            {
                DiscoverableDevice model = (DiscoverableDevice)Activator.CreateInstance(type);
                Assert.Equal(type.Name, model.Model.ToString());
                // Reflection collects every public IsMy property that is true; exactly one may be
                // set, and its name must be Is plus the class name.
                string[] flags = typeof(DiscoverableDevice).GetProperties().Where(p => p.Name.StartsWith("IsMy") && (bool)p.GetValue(model)).Select(p => p.Name).ToArray();
                Assert.Equal(new[] { "Is" + type.Name }, flags);
                Assert.Equal(model.IsMyBookLive || model.IsMyBookLiveDuo, model.IsFirstGeneration);
                Assert.Equal(new[] { "MyCloudEX2", "MyCloudEX4", "MyCloudMirror" }.Contains(type.Name), model.IsSupportsRaidConfiguration);
            }
            // The expected slot counts follow the enumeration order of ModelNames.Values.
            Assert.Equal("1 2 1 2 4 2 1", string.Join(" ", DeviceModels.ModelNames.Values.Select(t => ((DiscoverableDevice)Activator.CreateInstance(t)).DriveSlotCount)));

            MyCloudEX2 ex2 = new MyCloudEX2();
            Assert.Equal("http://setup.example/?mod=product&device=mcp2&language=en-US", ex2.OnlineLearningCenterURL);
            Assert.Equal("http://setup.example/?mod=download&device=mcp2&language=en-US", ex2.WDSoftwareURL);
            Assert.Equal(ex2.WDSoftwareURL, ex2.DownloadWDSoftwareURL);
            // Unlike the other links, the upload link carries no language parameter.
            Assert.Equal("http://setup.example/?mod=faqs&faq=uploadMedia&device=mcp2", ex2.UploadContent);
            Assert.Equal("http://setup.example/?mod=faqs&faq=backItUp&device=mcp2&language=en-US", ex2.BackUpMyFilesURL);
            Assert.Equal("http://setup.example/?mod=faqs&faq=accessContent&device=mcp2&language=en-US", ex2.AccessMobileURL);
            // New OLCServer and CultureName values must show in the next link read.
            ex2.OLCServer = "http://olc.test";
            ex2.CultureName = "de-DE";
            Assert.Equal("http://olc.test/?mod=product&device=mcp2&language=de-DE", ex2.OnlineLearningCenterURL);
        }
    }
}
