/*
 * Reads the optional -dt argument into DocumentType through the dictionary filled by the shared
 * base class.
 */
using System.Collections.Generic;
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.GetTimelines;

public class GetDocumentsCommandParameters : BaseCommandParameters
{
    private static readonly CommandLineParameter DocumentTypeParameter = new("-dt", true);

    private static readonly CommandLineParameter[] Parameters = [DocumentTypeParameter];

    public GetDocumentsCommandParameters(string[] arguments)
        : base(arguments, Parameters)
    {
        // GetValueOrDefault leaves DocumentType null when -dt is absent, so callers must handle a
        // missing type.
        DocumentType = CommandParameters.GetValueOrDefault(DocumentTypeParameter.Name);
    }

    public string? DocumentType { get; }
}
