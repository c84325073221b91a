/*
 * xUnit collection that shares one ServidorFixture, so every test class marked with it uses one
 * server.
 */
using Xunit;

namespace WeltaTra.ServerUi.Tests
{
    [CollectionDefinition(nameof(ServidorCollection))]
    public class ServidorCollection : ICollectionFixture<ServidorFixture>
    {
    }
}
