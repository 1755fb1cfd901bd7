/*
 * Stores and reads contact records in a DynamoDB table whose only key is the string attribute ID,
 * and also creates, resizes, deletes, describes and lists tables. Item methods use one of two
 * routes. One is the low-level client, with attribute maps built and read by ConvertFromModel and
 * ConvertToContactFormModel, which rename the model's Key property to ID and back. The other is
 * the document-model Table loaded once in the constructor. A local flag in each method picks the
 * route. Table name, client and Table are set in the constructor and shared by every call, and
 * table creation and deletion wait by polling DescribeTableAsync through isTableReady.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using Amazon;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.DocumentModel;
using Amazon.DynamoDBv2.Model;
using AWS.Web.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AWS.Web.Repository
{
    /// <summary>
    /// Every item call goes to the single table named in configuration, while the table-management
    /// methods take a table name argument and can act on any table.
    /// </summary>
    public class ContactDbRepository : IContactDbRepository
    {
        /// <summary>
        /// Read once from the ContactTableName configuration entry; it is the TableName of each
        /// low-level item request and the table loaded into awsTable.
        /// </summary>
        private readonly string _awsTableName;
        private readonly IConfiguration _configuration;
        private readonly ILogger _logger;
        private readonly IAmazonDynamoDB _dynamoDBClient;
        /// <summary>
        /// Document-model handle to the same table, used by the high-level branches of AddAsync,
        /// BatchWriteAsync, ScanAsync and QueryAsync.
        /// </summary>
        private readonly ITable awsTable = null;

        public ContactDbRepository(IConfiguration configuration,
                                      ILogger<ContactDbRepository> logger,
                                      IAmazonDynamoDB amazonDynamoDB)
        {
            _configuration = configuration;
            _logger = logger;
            _dynamoDBClient = amazonDynamoDB;
            // Nothing checks this value, so an absent configuration entry gives null here.
            _awsTableName = _configuration["ContactTableName"];
            // SDK 4 leaves response collections null where this code expects empty ones.
            AWSConfigs.InitializeCollections = true;

            // LoadTable asks DynamoDB for the table description while the constructor runs, so
            // building the repository makes a network call and needs the table to exist. It comes
            // after the collection setting above, which is a process-wide static and so also
            // applies to every other SDK client in the app.
            awsTable = Table.LoadTable(_dynamoDBClient, _awsTableName);
        }

        /// <summary>
        /// Reads one item by exact ID with a GetItem call, then maps the returned attribute map
        /// through ConvertToContactFormModel, so the ID comes back in the model's Key property.
        /// </summary>
        public async Task<ContactFormModel> GetAsync(ContactFormModel contactForm, string id)
        {
            bool useLowLevel = true;

            ContactFormModel rsltContact = null;
            GetItemRequest getItemRequest = new GetItemRequest
            {
                TableName = this._awsTableName,
                Key = new Dictionary<string, AttributeValue>()
                {
                    {"ID", new AttributeValue {S = id}},
                }
            };

            GetItemResponse response = await this._dynamoDBClient.GetItemAsync(getItemRequest);
            // When no item has this ID, the response holds an empty item map because of the
            // collection setting made in the constructor, so the caller gets a model with default
            // property values rather than null.
            rsltContact = ConvertToContactFormModel(response.Item);
            Console.WriteLine("");

            return rsltContact;
        }

        /// <summary>
        /// Deletes one item by ID with a low-level DeleteItem call and reports whether the HTTP
        /// status was OK.
        /// </summary>
        public async Task<bool> DeleteAsync(ContactFormModel contactForm, string id)
        {
            bool useLowLevel = true;

            DeleteItemRequest delItemRequest = new DeleteItemRequest
            {
                TableName = this._awsTableName,
                Key = new Dictionary<string, AttributeValue>()
                {
                    {"ID", new AttributeValue {S = id}},
                }
            };

            DeleteItemResponse response = await this._dynamoDBClient.DeleteItemAsync(delItemRequest);
            Console.WriteLine("");

            // DynamoDB answers OK even when no item had this ID, so true means the call succeeded,
            // not that an item was removed. Service errors reach the caller as exceptions, not as
            // false.
            return response.HttpStatusCode == HttpStatusCode.OK;
        }

        /// <summary>
        /// Writes one contact and gives it a freshly generated ID on both routes, so neither the id
        /// argument nor any Key already on the model decides the stored key; calling twice with the
        /// same contact makes two items.
        /// </summary>
        public async Task<bool> AddAsync(ContactFormModel contactForm, string id)
        {
            bool useLowLevel = false;
            if (useLowLevel)
            {
                // The low-level route writes the new Guid back into the caller's model, so after
                // the call contactForm.Key holds the stored ID; ConvertFromModel then sends it as
                // ID.
                contactForm.Key = Guid.NewGuid().ToString();

                var request = new PutItemRequest
                {
                    ReturnConsumedCapacity = ReturnConsumedCapacity.TOTAL,
                    TableName = _awsTableName,
                    Item = this.ConvertFromModel(contactForm)
                };

                var response = await _dynamoDBClient.PutItemAsync(request);
                // A non-OK status is logged and reported as false; exceptions from PutItemAsync
                // are not caught here.
                if (response.HttpStatusCode != HttpStatusCode.OK)
                {
                    _logger.LogWarning($"Contact failed to save. Response details: {response.ResponseMetadata}");
                };

                return response.HttpStatusCode == HttpStatusCode.OK;
            }

            // The model is turned into a Document with JSON.CloneAs, so the stored attributes
            // follow that conversion rather than the rules in ConvertFromModel.
            var newContact = JSON.CloneAs<Document>(contactForm);

            // The Guid is set after cloning, so it replaces any ID attribute the clone already
            // carried.
            newContact["ID"] = Guid.NewGuid();

            await awsTable.PutItemAsync(newContact);
            // True whenever PutItemAsync completes; a failed write reaches the caller as an
            // exception.
            return true;
        }

        /// <summary>
        /// Saves one item per call. A throttled item is not retried: the loop waits 100 ms and
        /// moves on to the next contact. Other errors are logged and skipped. The method returns
        /// false if any contact was not saved.
        /// </summary>
        public async Task<bool> AddAsync(List<ContactFormModel> contactForm)
        {
            bool useBatchWriteItem = true;
            bool result = true;
            // An empty list makes no calls and returns true; a null list throws at the foreach
            // instead of returning false.
            foreach (ContactFormModel contactFormObj in contactForm)
            {
                try
                {
                    // The Key passed as id does not decide the stored key, because the single-item
                    // AddAsync generates its own ID.
                    await this.AddAsync(contactFormObj, contactFormObj.Key);
                }
                catch (ProvisionedThroughputExceededException ptee)
                {
                    Console.WriteLine(ptee.Message);
                    //Wait a little and continue
                    await Task.Delay(100);
                    result = false;
                }
                catch (Exception sysEx)
                {
                    Console.WriteLine(sysEx.Message);
                    result = false;
                }
            }

            return result;
        }


        /// <summary>
        /// Writes the contacts with BatchWriteItem calls and returns true once every batch is
        /// written; errors are not turned into false but thrown out of
        /// CallBatchWriteTillCompletion. Unlike AddAsync, the low-level route keeps each model's
        /// own Key as the item's ID.
        /// </summary>
        public async Task<bool> BatchWriteAsync(List<ContactFormModel> contactForm)
        {
            bool useLowLevel = true;
            if (useLowLevel)
            {
                // Pairs each contact with its position and groups by position / 25, since one
                // BatchWriteItem request takes at most 25 put or delete requests. For 60 contacts,
                // positions 0 to 24 form group 0, 25 to 49 group 1 and 50 to 59 group 2, giving
                // requests of 25, 25 and 10 items.
                var grpContacts = contactForm.Select((contact, index) => new { contactForm = contact, index = index })
                                            .GroupBy(g => g.index / 25, i => i.contactForm)
                                            .ToList();

                foreach (IGrouping<int, ContactFormModel> grouped in grpContacts)
                {
                    Dictionary<string, List<WriteRequest>> myData = new Dictionary<string, List<WriteRequest>>();
                    List<WriteRequest> writeRequests = new List<WriteRequest>();
                    foreach(var item in grouped)
                    {
                        WriteRequest wrqst = new WriteRequest
                        {
                            PutRequest = new PutRequest()
                        };
                        // ConvertFromModel sends Key as ID, so every contact needs a non-null Key:
                        // a null string adds no ID attribute and DynamoDB rejects the request. Two
                        // contacts with the same Key in one group also make DynamoDB reject that
                        // whole request.
                        wrqst.PutRequest.Item = this.ConvertFromModel(item);

                        writeRequests.Add(wrqst);
                    }
                    
                    // Each request targets only this repository's table, so RequestItems has
                    // exactly one entry.
                    myData.Add(_awsTableName, writeRequests);

                    var request = new BatchWriteItemRequest
                    {
                        ReturnConsumedCapacity = ReturnConsumedCapacity.TOTAL,
                        RequestItems = myData,
                    };

                    // Groups are sent one after another, each awaited until nothing is left
                    // unprocessed, so a failure in a later group leaves the earlier groups already
                    // stored.
                    await CallBatchWriteTillCompletion(request); 

                    Console.WriteLine(new String('-', 25));
                } 
            }
            else
            {
                // The document-model route builds one batch for all contacts; each gets a new Guid
                // as its ID, as in the single-item AddAsync.
                IDocumentBatchWrite DataBatch = awsTable.CreateBatchWrite();

                foreach (ContactFormModel contactFormObj in contactForm)
                {
                    try
                    {
                        var newContact = JSON.CloneAs<Document>(contactFormObj);

                        newContact["ID"] = Guid.NewGuid();
                        DataBatch.AddDocumentToPut(newContact);
                    }
                    catch (Exception)
                    {
                        // A contact whose conversion throws is left out of the batch and the loop
                        // goes on; the exception is not passed to the caller.
                        Debugger.Break();
                    }
                }

                await DataBatch.ExecuteAsync();
            }
            return true;
        }

        /// <summary>
        /// Reads the table page by page on the low-level route and returns the models, the status,
        /// the success flag and the consumed capacity in a DynamoDbRequestFeedback.
        /// </summary>
        public async Task<DynamoDbRequestFeedback<IEnumerable<ContactFormModel>>> ScanAsync(bool countResults = false)
        {
            DynamoDbRequestFeedback<IEnumerable<ContactFormModel>> rqstFeedback = new DynamoDbRequestFeedback<IEnumerable<ContactFormModel>>();
            bool useLowLevel = true;
            if (useLowLevel)
            {
                Stopwatch sw = new Stopwatch();
                sw.Restart();

                List<ContactFormModel> data = new List<ContactFormModel>();
                Dictionary<string, Condition> conditions = new Dictionary<string, Condition>();

                var rqst = new ScanRequest
                {
                    TableName = _awsTableName,
                    FilterExpression = "contains(Comments, :v_FilterValue) OR contains(Email, :v_EmailName)",
                    ExpressionAttributeValues = new Dictionary<string, AttributeValue> {
                        { ":v_EmailName", new AttributeValue { S =  "Morgan" } },
                        { ":v_FilterValue", new AttributeValue { S =  "Batch" } }
                    },
                    ProjectionExpression = "ID, FullName, Email, SomeProp",
                    ReturnConsumedCapacity = ReturnConsumedCapacity.TOTAL,
                };

                if (conditions?.Count > 0)
                {
                    rqst.ScanFilter = conditions;
                }

                // Null on the first pass, so the first Scan starts at the beginning of the table;
                // afterwards it holds the previous page's LastEvaluatedKey.
                Dictionary<string, AttributeValue> lastKeyEvaluated = null;
                do
                {
                    // A new request is built on each pass, so nothing from an earlier page carries
                    // over except the start key.
                    rqst = new ScanRequest
                    {
                        TableName = _awsTableName,
                        ExclusiveStartKey = lastKeyEvaluated,
                        ReturnConsumedCapacity = ReturnConsumedCapacity.TOTAL,
                    };

                    if (conditions?.Count > 0)
                    {
                        rqst.ScanFilter = conditions;
                    }

                    // With COUNT the response carries item counts but no items, so the loop below
                    // adds nothing to data on those pages.
                    if (countResults)
                    {
                        rqst.Select = Select.COUNT;
                        rqst.ProjectionExpression = null;
                    }

                    var response = await _dynamoDBClient.ScanAsync(rqst);
                    // Cleared right after the call so that a non-OK page ends the loop instead of
                    // repeating the previous start key.
                    lastKeyEvaluated = null;

                    // Status, Success and the capacity fields are overwritten on each page, so
                    // after the loop they describe the last page read, not a total.
                    rqstFeedback.Status = response.HttpStatusCode.ToString();
                    if (response.HttpStatusCode == HttpStatusCode.OK)
                    {
                        rqstFeedback.Success = true;
                        if (response.ConsumedCapacity != null)
                        {
                            rqstFeedback.TCU = response.ConsumedCapacity.CapacityUnits;
                            rqstFeedback.RCU = response.ConsumedCapacity.ReadCapacityUnits;
                            rqstFeedback.WCU = response.ConsumedCapacity.WriteCapacityUnits;
                        }
                        rqstFeedback.Data = new List<ContactFormModel>();

                        //Process the response here.
                        foreach (var item in response.Items)
                        {
                            ContactFormModel contactForm = ConvertToContactFormModel(item);
                            data.Add(contactForm);
                        }
                        Console.WriteLine($"Elapsed Time: {sw.Elapsed.Hours}h:{sw.Elapsed.Minutes}m:{sw.Elapsed.Seconds}s:{sw.Elapsed.Milliseconds}ms");
                        Console.WriteLine($"Data Count: {data.Count:N0}");

                        Console.WriteLine($"Checking distinct records --- HACK ---");
                        // Counts distinct Key values among all models collected so far, across
                        // every page.
                        var dataCount = data.Select(x => x.Key).Distinct().Count();
                        Console.WriteLine($"Distinct Data Count: {dataCount:N0}");
                        Console.WriteLine("");

                        //Continue to process the results if there is a LastEvaluatedKey set.
                        //This indicates that there are more records to data to process.
                        // The last page gives an empty LastEvaluatedKey, which ends the loop.
                        lastKeyEvaluated = response.LastEvaluatedKey;
                        // If the running list has more models than distinct keys, a key has come
                        // back twice, and paging stops even though DynamoDB reported more pages.
                        // For example, 4 models holding 3 distinct keys end the loop after this
                        // page.
                        if (data.Count > dataCount)
                        {
                            lastKeyEvaluated = null;
                        }
                    }
                } while (lastKeyEvaluated?.Count > 0);

                // Distinct relies on ContactFormModel's own equality, and the query is deferred,
                // so each enumeration of Data, including the Count call below, runs it again over
                // the list.
                rqstFeedback.Data = data.Select(x => x).Distinct();
                sw.Stop();
                Console.WriteLine($"Record Count: {rqstFeedback.Data.Count():N0}");
                Console.WriteLine($"Elapsed Time: {sw.Elapsed.Hours}h:{sw.Elapsed.Minutes}m:{sw.Elapsed.Seconds}s:{sw.Elapsed.Milliseconds}ms");
                Console.WriteLine("");
            } 
            else
            {
                // The document-model route scans with conditions on FullName and myInt and fetches
                // every page; Status is set to an empty string and Success is not set on this
                // route.
                ScanFilter filter = new ScanFilter();
                filter.AddCondition("FullName", ScanOperator.Contains, "Lee");
                filter.AddCondition("FullName", ScanOperator.BeginsWith, "S");
                filter.AddCondition("myInt", ScanOperator.GreaterThan, 1);
                filter.AddCondition("myInt", ScanOperator.LessThanOrEqual, 10);
                filter.AddCondition("myInt", ScanOperator.Between, 1, 10);

                ISearch contactSearch = awsTable.Scan(filter);

                // GetRemainingAsync keeps requesting pages until the scan is finished, so the
                // whole filtered result is held in memory at once.
                List<Document> getDocuments = await contactSearch.GetRemainingAsync();
                rqstFeedback.Status = "";
                rqstFeedback.Data = new List<ContactFormModel>();
                List<ContactFormModel> data = new List<ContactFormModel>();

                foreach (Document doc in getDocuments)
                {
                    ContactFormModel rec = ConvertToContactFormModel(doc);
                    data.Add(rec);
                    foreach (string attrib in doc.Keys)
                    {
                        DynamoDBEntry anAttrib = doc[attrib];
                        var myAttrib = anAttrib.ToString();
                    }
                }

                var filter1 = new QueryFilter();
                filter1.AddCondition("FullName", QueryOperator.BeginsWith, "Lee");

                var queryConfig = new QueryOperationConfig
                {
                    Filter = filter1,
                    BackwardSearch = true,
                };

                rqstFeedback.Data = data;
            }

            return rqstFeedback;
        }

        /// <summary>
        /// Queries the table and returns the models with request details in a
        /// DynamoDbRequestFeedback; the document-model route reports Success only when the query
        /// completed without throwing.
        /// </summary>
        public async Task<DynamoDbRequestFeedback<IEnumerable<ContactFormModel>>> QueryAsync(bool countResults = false)
        {
            DynamoDbRequestFeedback<IEnumerable<ContactFormModel>> rqstFeedback = new DynamoDbRequestFeedback<IEnumerable<ContactFormModel>>();
            bool useLowLevel = false;
            if (useLowLevel)
            {
                var data = new List<ContactFormModel>();

                var rqst = new QueryRequest
                {
                    TableName = _awsTableName,
                    FilterExpression = "contains(Comments, :v_FilterValue) OR contains(Email, :v_EmailName)",
                    ExpressionAttributeValues = new Dictionary<string, AttributeValue> {
                        { ":v_EmailName", new AttributeValue { S =  "Morgan" } },
                        { ":v_FilterValue", new AttributeValue { S =  "Batch" } }
                    },
                    ProjectionExpression = "ID, FullName, Email, SomeProp",
                    ReturnConsumedCapacity = ReturnConsumedCapacity.TOTAL,
                    ScanIndexForward = true
                };

                // Same count handling as in ScanAsync: COUNT returns no items, so data stays
                // empty.
                if (countResults)
                {
                    rqst.Select = Select.COUNT;
                    rqst.ProjectionExpression = null;
                }

                // One Query call with no paging, so only the first page of matches is returned.
                var response = await _dynamoDBClient.QueryAsync(rqst);
                rqstFeedback.Status = response.HttpStatusCode.ToString();
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    rqstFeedback.Success = true;
                    if (response.ConsumedCapacity != null)
                    {
                        rqstFeedback.TCU = response.ConsumedCapacity.CapacityUnits;
                        rqstFeedback.RCU = response.ConsumedCapacity.ReadCapacityUnits;
                        rqstFeedback.WCU = response.ConsumedCapacity.WriteCapacityUnits;
                    }
                    rqstFeedback.Data = new List<ContactFormModel>();

                    //Process the response here.
                    foreach (var item in response.Items)
                    {
                        ContactFormModel contactForm = ConvertToContactFormModel(item);
                        data.Add(contactForm);
                    }
                    rqstFeedback.Data = data;
                }
            }
            else
            {
                var data = new List<ContactFormModel>();
                var qryFilter = new QueryFilter();

                //Use Query functionality is pretty limited 
                //Cannot use the "like" keyword or "CONTAINS" like the QueryRequest/LowLevel client
                //The only options are to use key conditions with a hard match. i.e. "==1", "Between 1 and 5"
                qryFilter.AddCondition("FullName", QueryOperator.BeginsWith, "S");

                Expression expression = new Expression();

                QueryOperationConfig queryConfig = new QueryOperationConfig
                {
                    KeyExpression = expression,
                    Filter = qryFilter,
                    BackwardSearch = true,
                    IndexName = "idxFullName"
                };
                // Queries for the hash key value "" with qryFilter as the filter; requests go out
                // only when GetRemainingAsync runs below.
                ISearch querySearch = awsTable.Query("", qryFilter);

                // Any failure is written to the console and swallowed: Success stays unset and
                // Data holds the models added before the failure, which is none when
                // GetRemainingAsync itself throws.
                try
                {
                    var getDocuments = await querySearch.GetRemainingAsync();
                    foreach (Document doc in getDocuments)
                    {
                        ContactFormModel rec = ConvertToContactFormModel(doc);
                        data.Add(rec);
                    }
                    rqstFeedback.Success = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    Debugger.Break();
                }

                rqstFeedback.Data = data;
            }

            return rqstFeedback;
        }

        /// <summary>
        /// Creates a table whose only key is the string hash key ID, matching what the item methods
        /// use, then waits for it to leave the transitional states. Provisioned mode uses rcu and
        /// wcu, each 5 by default; otherwise the table is on-demand and both are ignored.
        /// </summary>
        public async Task<bool> CreateTable(string tableName, bool provisioned, int rcu = 5, int wcu = 5)
        {
            bool result = false;
            var request = new CreateTableRequest
            {
                TableName = tableName,
                AttributeDefinitions = new List<AttributeDefinition>()
                {
                    new AttributeDefinition
                    {
                        AttributeName = "ID",
                        AttributeType = "S"
                    }
                },
                KeySchema = new List<KeySchemaElement>()
                {
                    new KeySchemaElement
                    {
                        AttributeName = "ID",
                        KeyType = "HASH"
                    }
                }
            };

            if (provisioned)
            {
                request.BillingMode = BillingMode.PROVISIONED;
                request.ProvisionedThroughput = new ProvisionedThroughput
                {
                    ReadCapacityUnits = rcu,
                    WriteCapacityUnits = wcu
                };
            }
            else
            {
                request.BillingMode = BillingMode.PAY_PER_REQUEST;
            }

            CreateTableResponse response = null;

            // Every catch logs the message and rethrows, so an exception never turns into a false
            // result; ResourceInUseException, for example, arrives when a table with this name
            // already exists.
            try
            {
                response = await _dynamoDBClient.CreateTableAsync(request);
                result = response.HttpStatusCode == HttpStatusCode.OK;

            }
            catch (InternalServerErrorException isee)
            {
                Console.WriteLine(isee.Message);
                throw;
            }
            catch (LimitExceededException lee)
            {
                Console.WriteLine(lee.Message);
                throw;
            }
            catch (ResourceInUseException riue)
            {
                Console.WriteLine(riue.Message);
                throw;
            }
            catch (ResourceNotFoundException rnfe)
            {
                Console.WriteLine(rnfe.Message);
                throw;
            }
            catch (Exception sysex)
            {
                Console.WriteLine(sysex.Message);
                throw;
            }

            //Check to see if the table is ready for operations
            await isTableReady(tableName);

            // The value reflects only the CreateTable status; the wait in isTableReady ran before
            // this line but its outcome does not change it.
            return result;
        }

        /// <summary>
        /// Changes the billing mode, and for provisioned mode the capacity, of the named table
        /// without waiting for the UPDATING status to end, so a caller may still see the table
        /// updating right after true.
        /// </summary>
        public async Task<bool> UpdateTable(string tableName, bool provisioned, int rcu = 5, int wcu = 5)
        {
            bool result = false;
            var request = new UpdateTableRequest
            {
                TableName = tableName
            };

            if (provisioned)
            {
                request.BillingMode = BillingMode.PROVISIONED;
                request.ProvisionedThroughput = new ProvisionedThroughput
                {
                    ReadCapacityUnits = rcu,
                    WriteCapacityUnits = wcu
                };
            }
            else
            {
                request.BillingMode = BillingMode.PAY_PER_REQUEST;
                // Throughput is cleared for on-demand mode because DynamoDB does not take
                // provisioned capacity with PAY_PER_REQUEST.
                request.ProvisionedThroughput = null;
            }

            UpdateTableResponse response = null;

            try
            {
                response = await _dynamoDBClient.UpdateTableAsync(request);
                result = response.HttpStatusCode == HttpStatusCode.OK;

            }
            catch (ResourceNotFoundException rnfe)
            {
                // A missing table is logged and returns false; every other exception is rethrown.
                Console.WriteLine(rnfe.Message);
            }
            catch (Exception sysex)
            {
                Console.WriteLine(sysex.Message);
                throw;
            }

            return result;
        }

        /// <summary>
        /// Deletes the named table and then waits. While the status reads DELETING, isTableReady
        /// keeps polling; once the table is gone, DescribeTableAsync logs the not-found message and
        /// returns null, which ends the wait.
        /// </summary>
        public async Task<bool> DeleteTablesAsync(string tableName)
        {
            bool result = false;
            var request = new DeleteTableRequest
            {
                TableName = tableName
            };

            // A missing table is not caught here, so it reaches the caller as a
            // ResourceNotFoundException.
            var response = await _dynamoDBClient.DeleteTableAsync(request);
            result = response.HttpStatusCode == HttpStatusCode.OK;

            //Check to see if the table is ready for operations
            await isTableReady(tableName);

            return result;
        }

        /// <summary>
        /// Returns the table description, or null when the table does not exist; other errors are
        /// rethrown. isTableReady relies on that null to stop polling.
        /// </summary>
        public async Task<DescribeTableResponse> DescribeTableAsync(string tableName)
        {
            DescribeTableResponse responseDescribeTable = null;
            try
            {
                responseDescribeTable = await _dynamoDBClient.DescribeTableAsync(new DescribeTableRequest()
                {
                    TableName = tableName
                });
            }
            catch (ResourceNotFoundException rnfe)
            {
                Console.WriteLine(rnfe.Message);
            }
            catch (Exception sysex)
            {
                Console.WriteLine(sysex.Message);
                throw;
            }

            return responseDescribeTable;
        }

        ///<summary>
        /// Checks to see if the table is ready to transact.
        /// 
        /// Valid return values from TableStatus class:
        /// 1. CREATING – The table is being created.
        /// 2. UPDATING – The table/index is being updated.
        /// 3. DELETING – The table is being deleted.
        /// 4. ACTIVE – The table/index is ready for use.
        /// 5. INACCESSIBLE_ENCRYPTION_CREDENTIALS – The AWS KMS key used to encrypt the table/index is disabled.
        /// 6. ARCHIVING – The table is being archived. Operations are not allowed until archival is complete.
        /// 7. ARCHIVED – The table has been archived. See the ArchivalReason for more information.
        /// </summary>
        private async Task<bool> isTableReady(string tableName)
        {
            // Returns true for any status outside the loop condition, which includes ARCHIVED and
            // INACCESSIBLE_ENCRYPTION_CREDENTIALS as well as ACTIVE, and false once the table
            // cannot be found. There is no attempt limit.
            bool result = true;
            TableStatus tableStatus = null;
            // tableStatus starts null so the first pass always runs; result turning false is the
            // only other way out besides a settled status.
            while (result && (tableStatus == null || tableStatus == TableStatus.CREATING || tableStatus == TableStatus.ARCHIVING || tableStatus == TableStatus.DELETING || tableStatus == TableStatus.UPDATING))
            {
                var responseDescribeTable = await DescribeTableAsync(tableName);
                if (responseDescribeTable != null)
                {
                    tableStatus = responseDescribeTable.Table.TableStatus;
                    // The delay follows every successful describe, including the one that finds
                    // the settled status, so even a ready table costs at least 250 ms.
                    await Task.Delay(TimeSpan.FromSeconds(0.25));
                }
                else { result = false; }
            }

            return result;
        }

        /// <summary>
        /// Makes one ListTables call without passing the last evaluated table name back, so only
        /// the names from that first response are returned.
        /// </summary>
        public async Task<IEnumerable<string>> ListTablesAsync()
        {
            var tblList = new List<string>();

            ListTablesResponse response = await _dynamoDBClient.ListTablesAsync();
            foreach (string table in response.TableNames)
            {
                tblList.Add(table);
            }

            return tblList;
        }

        /// <summary>
        /// Builds a DynamoDB attribute map from the public properties of the compile-time type T by
        /// reflection, so a model passed as a base type or object yields only that type's
        /// properties. Each property's type name picks the attribute kind: strings and DateTime
        /// become S, the listed numeric types N, bool BOOL, and lists of strings or numbers SS or
        /// NS.
        /// </summary>
        internal Dictionary<string, AttributeValue> ConvertFromModel<T>(T model)
        {
            var props = typeof(T).GetProperties();
            Dictionary<string, AttributeValue> reslt = new Dictionary<string, AttributeValue>();

            foreach (var prop in props)
            {
                string propName = prop.Name;
                // The model's Key property becomes the table's ID attribute;
                // ConvertToContactFormModel reverses this renaming.
                propName = propName == "Key" ? "ID" : propName;

                // Any custom attribute whose type name contains "ignore" in any letter case
                // excludes the property, so one marked with, say, JsonIgnoreAttribute is left out
                // of the map.
                bool isIgnored = prop.CustomAttributes.Any(x => x.AttributeType.Name.ToLower().Contains("Ignore", StringComparison.OrdinalIgnoreCase));
                // IsPublic is tested on the property's type, not on the property; GetProperties
                // already returns only public properties.
                if (prop.PropertyType.IsPublic && !isIgnored)
                {
                    object aVal = prop.GetValue(model);

                    // The switch uses the short type name in lower case, so Int32 matches "int32"
                    // and every nullable type matches "nullable`1"; the generic argument is then
                    // found by searching the full name, which contains it, for example
                    // System.Int32. A type matching no case hits Debugger.Break and adds no
                    // attribute.
                    switch (prop.PropertyType.Name.ToLower())
                    {
                        case "string":
                            // A null string adds no attribute, as on the nullable branch.
                            if (aVal != null)
                                reslt.Add(propName, new AttributeValue { S = prop.GetValue(model).ToString() });
                            break;
                        case "datetime":
                            // DateTime is written in the round-trip "o" format, which
                            // ConvertToContactFormModel parses back with Convert.ToDateTime.
                            reslt.Add(propName, new AttributeValue { S = ((DateTime)prop.GetValue(model)).ToString("o") });
                            break;
                        case "int16":
                        case "int32":
                        case "int64":
                        case "double":
                        case "decimal":
                            // Numbers go out as the value's ToString text in an N attribute, so an
                            // int 42 becomes N "42".
                            reslt.Add(propName, new AttributeValue { N = prop.GetValue(model).ToString() });
                            break;
                        case "boolean":
                            reslt.Add(propName, new AttributeValue { BOOL = (bool)prop.GetValue(model) });
                            break;

                        case "nullable`1":
                            if (prop.GetValue(model) != null)
                            {
                                if (prop.PropertyType.FullName.Contains("System.String"))
                                {
                                    reslt.Add(propName, new AttributeValue { S = (string)prop.GetValue(model) });
                                    // continue moves straight to the next property, skipping the
                                    // rest of the switch; a null nullable value adds no attribute
                                    // at all.
                                    continue;
                                }
                                if (prop.PropertyType.FullName.Contains("System.Boolean"))
                                {
                                    reslt.Add(propName, new AttributeValue { BOOL = (bool)prop.GetValue(model) });
                                    continue;
                                }
                                if (prop.PropertyType.FullName.Contains("System.Int16") ||
                                     prop.PropertyType.FullName.Contains("System.Int32") ||
                                     prop.PropertyType.FullName.Contains("System.Int64") ||
                                     prop.PropertyType.FullName.Contains("System.Double") ||
                                     prop.PropertyType.FullName.Contains("System.Decimal"))
                                {
                                    reslt.Add(propName, new AttributeValue { N = prop.GetValue(model).ToString() });
                                    continue;
                                }

                                Debugger.Break();
                            }

                            break;
                        case "list`1":
                            if (prop.GetValue(model) != null)
                            {
                                if (prop.PropertyType.FullName.Contains("System.String"))
                                {
                                    // Empty lists are skipped because DynamoDB does not accept an
                                    // empty string or number set; a non-empty list is sent as a
                                    // set, so element order is not kept.
                                    if (((List<string>)prop.GetValue(model)).Any())
                                    {
                                        reslt.Add(propName, new AttributeValue { SS = (List<string>)prop.GetValue(model) });
                                    }
                                    continue;
                                }
                                if (prop.PropertyType.FullName.Contains("System.Int16"))
                                {
                                    if (((List<Int16>)prop.GetValue(model)).Any())
                                    {
                                        reslt.Add(propName, new AttributeValue { NS = ((List<Int16>)prop.GetValue(model)).Select<Int16, string>(r => r.ToString()).ToList() });
                                    }
                                    continue;
                                }
                                if (prop.PropertyType.FullName.Contains("System.Int32"))
                                {
                                    if (((List<Int32>)prop.GetValue(model)).Any())
                                    {
                                        reslt.Add(propName, new AttributeValue { NS = ((List<Int32>)prop.GetValue(model)).Select<Int32, string>(r => r.ToString()).ToList() });
                                    }
                                    continue;
                                }
                                if (prop.PropertyType.FullName.Contains("System.Int64"))
                                {
                                    if (((List<Int64>)prop.GetValue(model)).Any())
                                    {
                                        reslt.Add(propName, new AttributeValue { NS = ((List<Int64>)prop.GetValue(model)).Select<Int64, string>(r => r.ToString()).ToList() });
                                    }
                                    continue;
                                }
                                if (prop.PropertyType.FullName.Contains("System.Double"))
                                {
                                    if (((List<double>)prop.GetValue(model)).Any())
                                    {
                                        reslt.Add(propName, new AttributeValue { NS = ((List<double>)prop.GetValue(model)).Select<double, string>(r => r.ToString()).ToList() });
                                    }
                                    continue;
                                }
                                if (prop.PropertyType.FullName.Contains("System.Decimal"))
                                {
                                    if (((List<decimal>)prop.GetValue(model)).Any())
                                    {
                                        reslt.Add(propName, new AttributeValue { NS = ((List<decimal>)prop.GetValue(model)).Select<decimal, string>(r => r.ToString()).ToList() });
                                    }
                                    continue;
                                }

                                Debugger.Break();
                            }

                            break;
                        default:
                            Debugger.Break();
                            break;
                    }
                }
            }

            // Each map gets a DateTimeUTC attribute holding the conversion time; a model property
            // of that name would already be in the map and make Add throw.
            reslt.Add("DateTimeUTC", new AttributeValue { S = DateTime.UtcNow.ToString("o") });

            return reslt;
        }

        internal ContactFormModel ConvertToContactFormModel(Document item)
        {
            // Converts the document to an attribute map and reuses the dictionary overload, so
            // both read routes share one mapping.
            Dictionary<string, AttributeValue> retItem = item.ToAttributeMap();

            return ConvertToContactFormModel(retItem);
        }

        /// <summary>
        /// Fills a new ContactFormModel from an attribute map: ID goes into Key, attributes without
        /// a same-named property are skipped, and each property's type name picks which part of the
        /// AttributeValue is read. A property with no matching attribute keeps its default.
        /// </summary>
        internal ContactFormModel ConvertToContactFormModel(Dictionary<string, AttributeValue> item)
        {
            ContactFormModel contactFormModel = new ContactFormModel();
            var props = typeof(ContactFormModel).GetProperties();
            // The dictionary uses the default case-sensitive comparer, so an attribute whose name
            // differs from a property only in letter case is skipped.
            var proplookup = props.ToDictionary(key => key.Name, val => val);

            //Map the model
            foreach (var kvp in item)
            {
                var propName = kvp.Key;
                var attrVal = kvp.Value;

                propName = propName == "ID" ? "Key" : propName;

                if (proplookup.ContainsKey(propName))
                {
                    PropertyInfo prop = proplookup[propName];

                    switch (prop.PropertyType.Name.ToLower())
                    {
                        case "string":
                            prop.SetValue(contactFormModel, attrVal.S);
                            break;
                        case "datetime":
                            // Convert.ToDateTime parses the stored text; a string that is not a
                            // date throws.
                            prop.SetValue(contactFormModel, Convert.ToDateTime(attrVal.S));
                            break;
                        case "boolean":
                            prop.SetValue(contactFormModel, attrVal.BOOL);
                            break;
                        case "int16":
                            prop.SetValue(contactFormModel, Convert.ToInt16(attrVal.N));
                            break;
                        case "int32":
                            prop.SetValue(contactFormModel, Convert.ToInt32(attrVal.N));
                            break;
                        case "int64":
                            prop.SetValue(contactFormModel, Convert.ToInt64(attrVal.N));
                            break;
                        case "single":
                            prop.SetValue(contactFormModel, Convert.ToSingle(attrVal.N));
                            break;
                        case "double":
                            prop.SetValue(contactFormModel, Convert.ToDouble(attrVal.N));
                            break;
                        case "decimal":
                            prop.SetValue(contactFormModel, Convert.ToDecimal(attrVal.N));
                            break;
                        case "nullable`1":
                            // Each nullable branch sets the value only if the attribute holds the
                            // matching kind, for example a non-empty N for an int? property;
                            // otherwise control reaches Debugger.Break and the property stays
                            // null.
                            if (prop.PropertyType.FullName.Contains("System.String") && !string.IsNullOrEmpty(attrVal.S))
                            {
                                prop.SetValue(contactFormModel, attrVal.S);
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Boolean") && attrVal.BOOL != null)
                            {
                                prop.SetValue(contactFormModel, attrVal.BOOL);
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Int16") && !string.IsNullOrEmpty(attrVal.N))
                            {
                                prop.SetValue(contactFormModel, Convert.ToInt16(attrVal.N));
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Int32") && !string.IsNullOrEmpty(attrVal.N))
                            {
                                prop.SetValue(contactFormModel, Convert.ToInt32(attrVal.N));
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Int64") && !string.IsNullOrEmpty(attrVal.N))
                            {
                                prop.SetValue(contactFormModel, Convert.ToInt64(attrVal.N));
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Double") && !string.IsNullOrEmpty(attrVal.N))
                            {
                                prop.SetValue(contactFormModel, Convert.ToDouble(attrVal.N));
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Decimal") && !string.IsNullOrEmpty(attrVal.N))
                            {
                                prop.SetValue(contactFormModel, Convert.ToDecimal(attrVal.N));
                                break;
                            }

                            Debugger.Break();
                            break;
                        // Sets are read back into new lists; an empty or missing set reaches
                        // Debugger.Break and leaves the property unset.
                        case "list`1":
                            if (prop.PropertyType.FullName.Contains("System.String") && attrVal.SS?.Count > 0)
                            {
                                prop.SetValue(contactFormModel, attrVal.SS);
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Int16") && attrVal.NS?.Count > 0)
                            {
                                prop.SetValue(contactFormModel, attrVal.NS.Select<string, Int16>(n => Convert.ToInt16(n)).ToList());
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Int32") && attrVal.NS?.Count > 0)
                            {
                                prop.SetValue(contactFormModel, attrVal.NS.Select<string, Int32>(n => Convert.ToInt32(n)).ToList());
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Int64") && attrVal.NS?.Count > 0)
                            {
                                prop.SetValue(contactFormModel, attrVal.NS.Select<string, Int64>(n => Convert.ToInt64(n)).ToList());
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Double") && attrVal.NS?.Count > 0)
                            {
                                prop.SetValue(contactFormModel, attrVal.NS.Select<string, double>(n => Convert.ToDouble(n)).ToList());
                                break;
                            }
                            if (prop.PropertyType.FullName.Contains("System.Decimal") && attrVal.NS?.Count > 0)
                            {
                                prop.SetValue(contactFormModel, attrVal.NS.Select<string, decimal>(n => Convert.ToDecimal(n)).ToList());
                                break;
                            }

                            Debugger.Break();
                            break;
                        default:
                            Debugger.Break();
                            break;
                    }
                }
            }

            return contactFormModel;
        }

        /// <summary>
        /// Resends the request until DynamoDB reports no unprocessed items. A call that throws is
        /// logged and the exception passed on to the caller.
        /// </summary>
        async Task CallBatchWriteTillCompletion(BatchWriteItemRequest request)
        {
            // request is changed in place, so after the method its RequestItems holds the last,
            // empty set of unprocessed items.
            BatchWriteItemResponse response = null;
            int callCount = 0;

            do
            {
                Console.WriteLine("Making request");
                try
                {
                    response = await _dynamoDBClient.BatchWriteItemAsync(request);
                } 
                catch (AmazonDynamoDBException amznex) when (amznex.ErrorCode == "ValidationException")
                {
                    Console.WriteLine(amznex.Message);
                    throw;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
                // callCount counts successful calls only, since a throwing call leaves the method
                // before this line.
                ++callCount;

                var cc = response.ConsumedCapacity;
                var unp = response.UnprocessedItems;

                Console.WriteLine("Per-table consumed capacity");
                foreach (var entry in cc)
                {
                    Console.WriteLine("{0} - {1}", entry.TableName, entry.CapacityUnits);
                }

                Console.WriteLine("Unprocessed");
                foreach (var pair in unp)
                {
                    Console.WriteLine("{0} - {1}", pair.Key, pair.Value.Count);
                }

                Console.WriteLine();

                // Resending only UnprocessedItems keeps already written items from being sent
                // again. For 25 puts with 7 left unprocessed, the second call carries those 7; if
                // it leaves none, the loop ends with callCount 2.
                request.RequestItems = unp;
            } while (response.UnprocessedItems.Count > 0);

            Console.WriteLine("Total # of batch write API calls made: {0}", callCount);
        }
    }
}
