/*
 * Checks that DataSourceDto refuses a null or whitespace-only name or data type with an
 * ArgumentNullException that names the bad parameter, and keeps both strings unchanged when they
 * have content.
 */
using System;
using Valvilio.IXExtension.CloudConfigurationContract;
using Xunit;

namespace Tests
{
    public class CloudConfigurationContractTests
    {
        [Fact]
        public void DataSourceDtoRefusesBlankNameOrTypeAndKeepsGoodValues()
        {
            Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => new DataSourceDto(" ", "Int32")).ParamName);
            // A lone tab is refused too, and the error names dataType rather than name.
            Assert.Equal("dataType", Assert.Throws<ArgumentNullException>(() => new DataSourceDto("Tag1", "\t")).ParamName);
            Assert.Equal("name", Assert.Throws<ArgumentNullException>(() => new DataSourceDto(null, "Int32")).ParamName);

            var dto = new DataSourceDto("Tag1", "Int32");
            Assert.Equal("Tag1", dto.Name);
            Assert.Equal("Int32", dto.DataType);
        }
    }
}
