using System.Collections.Generic;
using System.Threading.Tasks;
using Amazon.DynamoDBv2.Model;
using AWS.Web.Models;

namespace AWS.Web.Repository
{
    public interface IContactDbRepository
    {
        Task<ContactFormModel> GetAsync(ContactFormModel contactForm, string id);
        Task<bool> DeleteAsync(ContactFormModel contactForm, string id);
        Task<bool> AddAsync(ContactFormModel contactForm, string id);
        Task<bool> AddAsync(List<ContactFormModel> contactForm);
        Task<bool> BatchWriteAsync(List<ContactFormModel> contactForm);
        Task<DynamoDbRequestFeedback<IEnumerable<ContactFormModel>>> ScanAsync(bool countResults = false);
        Task<DynamoDbRequestFeedback<IEnumerable<ContactFormModel>>> QueryAsync(bool countResults = false);
        Task<bool> CreateTable(string tableName, bool provisioned, int rcu = 5, int wcu = 5);
        Task<bool> UpdateTable(string tableName, bool provisioned, int rcu = 5, int wcu = 5);
        Task<bool> DeleteTablesAsync(string tableName);
        Task<DescribeTableResponse> DescribeTableAsync(string tableName);
        Task<IEnumerable<string>> ListTablesAsync();
    }
}
