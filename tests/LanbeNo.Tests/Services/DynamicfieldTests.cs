/*
 * Builds an attribute that marks the user field "mobile" as a phone number of device class Mobile,
 * plus a user whose mobile number uses no-break spaces. It then wraps both in a Dynamicfield and
 * checks that the value comes back without separators and is recognised as a mobile number.
 */
using System;
using LanbeNo.Tests.Platform;
using LanbeNo.Ui.Services;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Xunit;

namespace LanbeNo.Tests.Services
{
    public class DynamicfieldTests
    {
        [Fact]
        public void AMobileNumberWrittenWithNoBreakSpacesIsMobileOnceCleanedUp()
        {
            var log = ProgramPlatform.Start().GetLogWriter("Tests")["Services"];
            using (var context = WPPlatform.CreateContext(log, new WPPlatformSettings { RemoteUri = new Uri("http://127.0.0.1:1/api") }))
            {
                var attribute = context.Core.CreateDataObjectInstance(AttributeDataObject.NAME).AsAttribute();
                attribute.SetString("attributeName", "mobile");
                attribute.SetString("attributeType", "PhoneNumber");
                attribute.SetString("gwDeviceClass", "Mobile");
                var user = (UserDataObject)context.Core.CreateDataObjectInstance(UserDataObject.NAME);
                // Each separator is U+00A0, not an ordinary space; the expected value below shows
                // all three are removed, leaving just the ten digits.
                user.SetString("mobile", "070\u00A0123\u00A045\u00A067");

                var field = new Dynamicfield(attribute, user);

                Assert.Equal("0701234567", field.Value);
                Assert.True(field.IsMobile);
            }
        }
    }
}
