/*
 * Reads and updates rows of the Document table. GetDocumentsAsync builds one select whose where
 * clause gains a filter for each non-null array in the query, binds every filter value as a
 * numbered parameter, and maps each row to a Document with its JSON content parsed.
 * UpdateDocumentContentAsync replaces the content of one row chosen by type and id, and throws
 * when no row matched.
 */
using System.Data.Common;
using CyveTor.Db.Database;
using CyveTor.Db.SharedDb;

namespace CyveTor.Db.DocumentDb;

public static class DocumentQueryableExtensions
{
    public static IAsyncEnumerable<Document> GetDocumentsAsync(this DbQueryable queryable, DocumentQuery query,
        CancellationToken cancellationToken = default)
    {
        var parameters = new List<DbQueryParameter>();
        // "where 1 = 1" lets each filter begin with " and". Both Filter calls run while this
        // string is built, so the parameter list is complete before it is copied into the
        // QueryAsync call.
        var sql = $"select DocumentType, Id, {queryable.EscapeName("key")}, Content from Document where 1 = 1"
                  + Filter("DocumentType", query.DocumentTypes) + Filter("Id", query.Ids)
                  + " order by DocumentType, Id";

        return queryable.QueryAsync(
            sql,
            r => new Document(r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), Document.ParseContent(r.GetString(3))),
            cancellationToken,
            parameters.ToArray());

        string Filter(string column, string[]? values)
        {
            if (values == null)
            {
                return "";
            }

            var names = values.Select(v =>
            {
                // Names come from the list's running count, so type values take the first numbers
                // and id values continue after them: types ["Timeline"] and ids ["a", "b"] give
                // @p0, @p1 and @p2.
                parameters.Add(DbQueryParameter.Create("p" + parameters.Count, v));
                return "@p" + (parameters.Count - 1);
            }).ToArray();
            // ToArray forces the lazy Select, so parameters are added here. A non-null empty array
            // yields " and 1 = 0" and matches no row, while null adds no filter.
            return names.Length == 0 ? " and 1 = 0" : $" and {column} in ({string.Join(", ", names)})";
        }
    }

    public static Task UpdateDocumentContent(this DbTransaction transaction, string documentType, string documentId,
        string documentContentJson, CancellationToken cancellationToken)
        => transaction.AsQueryable().UpdateDocumentContentAsync(documentType, documentId, documentContentJson, cancellationToken);

    public static async Task UpdateDocumentContentAsync(this DbQueryable queryable, string documentType, string documentId,
        string documentContentJson, CancellationToken cancellationToken)
    {
        var count = await queryable.ExecuteNonQueryAsync(
            "update Document set Content = @content where DocumentType = @documentType and Id = @id",
            [
                DbQueryParameter.Create("content", documentContentJson),
                DbQueryParameter.Create("documentType", documentType),
                DbQueryParameter.Create("id", documentId),
            ],
            cancellationToken).ConfigureAwait(false);
        // Zero affected rows means no document has this type and id.
        if (count == 0)
        {
            throw new InvalidOperationException($"Document {documentType} '{documentId}' not found.");
        }
    }
}
