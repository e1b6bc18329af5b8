/*
 * Pairs a file name with the reason it had an indexing problem.
 */
namespace GarvoVan.Domain.Documents;

public record IndexIssue(string FileName, string Reason);
