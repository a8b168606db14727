/*
 * Checks that DatabaseLogger empties its batch after each BatchRegister. One log is added before
 * the first register and one after, with a mocked repository, so exactly two RegisterLog calls
 * must follow, one for each log.
 */
using Moq;
using Norvorio.Payment.Logs.Entities;
using Norvorio.Payment.Logs.Entities.Enums;
using Norvorio.Payment.Logs.Repositories;
using Norvorio.Payment.Logs.Services;
using Xunit;

namespace Norvorio.Payment.Tests.Logging
{
    /// <summary>DatabaseLogger's batch, with logging on (enableDebugLog 1 in App.config).</summary>
    public class DatabaseLoggerTests
    {
        [Fact]
        public void A_second_batch_registers_only_the_logs_added_since_the_first()
        {
            var repository = new Mock<ILogRepository>();
            var logger = new DatabaseLogger(repository.Object);
            var first = Log.CreateLog("first", "details", Layers.Web, Categories.Request);

            logger.AddToBatch(first);
            logger.BatchRegister("context-1");
            logger.AddToBatch(Log.CreateLog("second", "details", Layers.Web, Categories.Request));
            logger.BatchRegister("context-2");

            repository.Verify(r => r.RegisterLog(It.IsAny<Log>()), Times.Exactly(2));
            // The second register must not stamp its context onto the first log. The first log
            // keeps the id given when it was registered.
            Assert.Equal("context-1", first.ContextId);
        }
    }
}
