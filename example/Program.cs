/*
 * Runs the category service through one session on a new host. It adds a small tree under one
 * application id and type, then reads it back as a tree, as ancestors and as descendants. It then
 * patches a category under another parent, enqueues the repository's path job directly and deletes
 * a category. Every service call goes through Call, so each gets its own DI scope and DbContext.
 * WaitForJobsAsync follows each batch of writes, so later reads start only once Hangfire has
 * nothing queued or running.
 */
using Hangfire;
using GALREVAN.BaseCategories.Models;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.Entities;
using GALREVAN.Example;

var applicationId = Guid.NewGuid();
const string type = "product";
var actorId = Guid.NewGuid();

// await using stops the host at the end of the program and deletes its database file.
await using var host = await CategoryHost.StartAsync();

// AddDbContext registers the context as scoped, so each call here works on a fresh context and
// sees only what earlier calls saved.
Task<T> Call<T>(Func<IBaseCategoryService, Task<T>> call) => host.CallAsync(call);

Task<BaseCategoryEntity> Add(string name, string code, Guid? parentId) =>
    Call(service => service.AddAsync(applicationId, type,
        new BaseCategoryEntity { Name = name, Code = code, ParentId = parentId, IsActive = true }, actorId));

// Recurses with two more spaces per level; Children must be non-null, an empty list on a leaf, or
// the foreach throws.
void PrintTree(IEnumerable<BaseCategoryViewModel> nodes, string indent = "  ")
{
    foreach (var node in nodes)
    {
        Console.WriteLine($"{indent}{node.Name} ({node.Code})");
        PrintTree(node.Children, indent + "  ");
    }
}

void PrintCategories(string title, IEnumerable<BaseCategoryEntity> categories)
{
    Console.WriteLine(title);
    foreach (var category in categories)
        Console.WriteLine($"  {category.Name} ({category.Code}): level {category.c_level}, [{category.c_left}, {category.c_right}]");
}

Console.WriteLine("Adding categories");
var electronics = await Add("Electronics", "electronics", null);
var books = await Add("Books & Comics", null, null);
Console.WriteLine($"  a category added without a code got the code \"{books.Code}\" from its name");
var phones = await Add("Phones", "phones", electronics.Id);
var smartPhones = await Add("Smart Phones", "smart-phones", phones.Id);
// Only ArgumentException is caught here; any other exception ends the program.
try
{
    await Add("Gadgets", "PHONES", electronics.Id);
}
catch (ArgumentException exception)
{
    Console.WriteLine($"  adding \"Gadgets\" with the code PHONES, already taken: {exception.Message}");
}
await host.WaitForJobsAsync();

Console.WriteLine("Tree");
PrintTree(await Call(service => service.GetAllAsTreeAsync(applicationId, type)));
PrintCategories("Ancestors of Smart Phones", await Call(service => service.GetAncestors(applicationId, type, smartPhones.Id)));
PrintCategories("Descendants of Electronics", await Call(service => service.GetDescendants(applicationId, type, electronics.Id)));

Console.WriteLine("Patching Smart Phones: new name Smartphones, moved under Books & Comics");
await Call(service => service.PatchUpdateAsync(applicationId, type,
    new BaseCategoryPatchUpdateRequest { Id = smartPhones.Id, Name = "Smartphones", ParentId = books.Id }, actorId));
await host.WaitForJobsAsync();
PrintCategories("All categories", await Call(service => service.ListAllAsync(applicationId, type)));

Console.WriteLine("Complete paths below Books & Comics, from the repository's UpdateParentPathJob");
var root = await Call(service => service.FindAsync(applicationId, type, books.Id));
// Root is read fresh so the job gets the stored values; Hangfire serializes the arguments, so the
// job works on its own copy.
BackgroundJob.Enqueue<IBaseCategoryRepository>(repository => repository.UpdateParentPathJob(applicationId, type, root, actorId));
await host.WaitForJobsAsync();
foreach (var category in await Call(service => service.GetDescendants(applicationId, type, books.Id)))
    Console.WriteLine($"  {category.CompleteCode} | {category.CompleteName} | {category.CompletePath}");

Console.WriteLine("Deleting Phones");
await Call(service => service.DeleteAsync(applicationId, type, phones.Id, actorId));
Console.WriteLine("Tree");
PrintTree(await Call(service => service.GetAllAsTreeAsync(applicationId, type)));
