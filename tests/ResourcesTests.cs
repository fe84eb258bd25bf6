using System.Reflection;
using WpfOPA.Properties;
using Xunit;

public class ResourcesTests
{
    [Fact]
    public void EveryStringResourceIsPresent()
    {
        foreach (PropertyInfo property in typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            if (property.PropertyType == typeof(string))
            {
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);
            }
        }
    }
}
