using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using AWS.Web.Models;
using AWS.Web.Repository;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace AWS.Web.Tests
{
    /// <summary>
    /// Runs against the DynamoDB stand-in that stubs/dynamodb/run.sh starts, which already holds
    /// the table "Contact". A test that needs a clean table creates its own.
    /// </summary>
    public class ContactDbRepositoryTests
    {
        private readonly IAmazonDynamoDB _client = new AmazonDynamoDBClient();

        private ContactDbRepository Repository(string tableName)
        {
            IConfiguration configuration = new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { { "ContactTableName", tableName } })
                .Build();
            return new ContactDbRepository(configuration, NullLogger<ContactDbRepository>.Instance, _client);
        }

        private static string NewTableName() => "Test" + Guid.NewGuid().ToString("N");

        private async Task<(ContactDbRepository repository, string tableName)> RepositoryWithNewTable()
        {
            string tableName = NewTableName();
            await Repository("Contact").CreateTable(tableName, false);
            return (Repository(tableName), tableName);
        }

        private static List<ContactFormModel> Contacts(int count, string comments = "Batch") =>
            Enumerable.Range(0, count)
                .Select(i => new ContactFormModel { Key = $"k{i}", FullName = $"Name {i}", Email = $"m{i}@example.com", Comments = comments })
                .ToList();

        [Fact]
        public async Task AddAsync_StoresContactUnderNewGuid()
        {
            var (repository, tableName) = await RepositoryWithNewTable();
            var contact = new ContactFormModel { Key = "caller-key", FullName = "Sam Lee", Email = "sam@example.com", Comments = "Hello" };

            Assert.True(await repository.AddAsync(contact, "caller-key"));

            var item = Assert.Single((await _client.ScanAsync(new ScanRequest { TableName = tableName })).Items);
            Assert.True(Guid.TryParse(item["ID"].S, out _));
            Assert.False(item.ContainsKey("Key"));
            var stored = await repository.GetAsync(null, item["ID"].S);
            Assert.Equal((item["ID"].S, "Sam Lee", "sam@example.com", "Hello"), (stored.Key, stored.FullName, stored.Email, stored.Comments));
        }

        [Fact]
        public async Task AddAsync_List_StoresEveryContact()
        {
            var (repository, _) = await RepositoryWithNewTable();

            Assert.True(await repository.AddAsync(Contacts(3)));

            var names = (await repository.ScanAsync()).Data.Select(c => c.FullName).OrderBy(n => n);
            Assert.Equal(new[] { "Name 0", "Name 1", "Name 2" }, names);

            // Over DynamoDB's 400 KB item limit, so the put fails.
            Assert.False(await repository.AddAsync(Contacts(1, new string('x', 400 * 1024))));
        }

        [Fact]
        public async Task BatchWriteAsync_StoresAllGroupsInConfiguredTable()
        {
            var (repository, _) = await RepositoryWithNewTable();

            Assert.True(await repository.BatchWriteAsync(Contacts(30)));

            var keys = (await repository.ScanAsync()).Data.Select(c => c.Key).OrderBy(k => k);
            Assert.Equal(Contacts(30).Select(c => c.Key).OrderBy(k => k), keys);

            // Over DynamoDB's 400 KB item limit, so the batch is refused.
            await Assert.ThrowsAsync<AmazonDynamoDBException>(() => repository.BatchWriteAsync(Contacts(1, new string('x', 400 * 1024))));
        }

        [Fact]
        public async Task BatchWriteAsync_StoresContactWithoutComments()
        {
            var (repository, _) = await RepositoryWithNewTable();

            await repository.BatchWriteAsync(Contacts(1, comments: null));

            var stored = await repository.GetAsync(null, "k0");
            Assert.Equal(("k0", "Name 0", null), (stored.Key, stored.FullName, stored.Comments));
        }

        [Fact]
        public async Task ScanAsync_ReadsEveryPage()
        {
            var (repository, _) = await RepositoryWithNewTable();
            // 300 KB each: a 1 MB scan page holds only a few of them.
            await repository.BatchWriteAsync(Contacts(8, new string('x', 300 * 1024)));

            var result = await repository.ScanAsync();
            Assert.True(result.Success);
            Assert.Equal(Contacts(8).Select(c => c.Key).OrderBy(k => k), result.Data.Select(c => c.Key).OrderBy(k => k));

            var counted = await repository.ScanAsync(true);
            Assert.True(counted.Success);
            Assert.Empty(counted.Data);
        }

        [Fact]
        public async Task GetAsync_ReturnsStoredContact()
        {
            var (repository, _) = await RepositoryWithNewTable();
            await repository.BatchWriteAsync(Contacts(2));

            var stored = await repository.GetAsync(null, "k1");
            Assert.Equal(("k1", "Name 1", "m1@example.com"), (stored.Key, stored.FullName, stored.Email));

            Assert.Null((await repository.GetAsync(null, "missing")).Key);
        }

        [Fact]
        public async Task DeleteAsync_RemovesContact()
        {
            var (repository, _) = await RepositoryWithNewTable();
            await repository.BatchWriteAsync(Contacts(2));

            Assert.True(await repository.DeleteAsync(null, "k0"));

            Assert.Null((await repository.GetAsync(null, "k0")).Key);
            Assert.Equal("k1", (await repository.GetAsync(null, "k1")).Key);
        }

        [Fact]
        public async Task QueryAsync_ReturnsFeedbackWithData()
        {
            var result = await Repository("Contact").QueryAsync();

            Assert.NotNull(result.Data);
        }

        [Fact]
        public async Task CreateTable_SetsBillingMode()
        {
            var repository = Repository("Contact");
            string provisioned = NewTableName(), onDemand = NewTableName();

            Assert.True(await repository.CreateTable(provisioned, true, 3, 4));
            Assert.True(await repository.CreateTable(onDemand, false));

            var table = (await repository.DescribeTableAsync(provisioned)).Table;
            Assert.Equal(TableStatus.ACTIVE, table.TableStatus);
            Assert.Equal((3L, 4L), (table.ProvisionedThroughput.ReadCapacityUnits, table.ProvisionedThroughput.WriteCapacityUnits));
            Assert.Equal(BillingMode.PAY_PER_REQUEST, (await repository.DescribeTableAsync(onDemand)).Table.BillingModeSummary.BillingMode);
        }

        [Fact]
        public async Task UpdateTable_SwitchesToOnDemand()
        {
            var repository = Repository("Contact");
            string tableName = NewTableName();
            await repository.CreateTable(tableName, true);

            Assert.True(await repository.UpdateTable(tableName, false));

            Assert.Equal(BillingMode.PAY_PER_REQUEST, (await repository.DescribeTableAsync(tableName)).Table.BillingModeSummary.BillingMode);
            Assert.False(await repository.UpdateTable(NewTableName(), false));
        }

        [Fact]
        public async Task DeleteTablesAsync_RemovesTable()
        {
            var (repository, tableName) = await RepositoryWithNewTable();

            Assert.True(await repository.DeleteTablesAsync(tableName));

            Assert.Null(await repository.DescribeTableAsync(tableName));
        }

        [Fact]
        public async Task DescribeTableAsync_GivesStatusAndKey()
        {
            var repository = Repository("Contact");

            var table = (await repository.DescribeTableAsync("Contact")).Table;
            Assert.Equal(TableStatus.ACTIVE, table.TableStatus);
            Assert.Equal(("ID", KeyType.HASH), (table.KeySchema.Single().AttributeName, table.KeySchema.Single().KeyType));

            Assert.Null(await repository.DescribeTableAsync(NewTableName()));
        }

        [Fact]
        public async Task ListTablesAsync_ListsTablesAndCreatesNone()
        {
            var repository = Repository("Contact");

            Assert.Contains("Contact", await repository.ListTablesAsync());

            // Nothing but these tests creates tables, and their names begin with "Test".
            Assert.All(await repository.ListTablesAsync(), name => Assert.True(name == "Contact" || name.StartsWith("Test"), name));
        }
    }
}
