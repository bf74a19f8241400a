/*
 * Bundles the inputs a validation run works against: the working database model, the drawing
 * Database with an open Transaction, a cancellation token, and an optional agent recommendations
 * response that stays null unless passed in. All values are fixed at construction.
 */
using jalnenex.workingdb;
using Autodesk.AutoCAD.DatabaseServices;
using BelveTix.IxtaTo.Interfaces;

namespace BelveTix.DesignAssistant.Validation.Models;

public class ValidationContext
{
    public ValidationContext(
        WorkingDbModel workingDbModel,
        Database database,
        Transaction transaction,
        CancellationToken cancellationToken = default,
        AgentRecommendationsResponse aiResponse = null)
    {
        WorkingDbModel = workingDbModel;
        Database = database;
        Transaction = transaction;
        CancellationToken = cancellationToken;
        AIResponse = aiResponse;
    }

    public WorkingDbModel WorkingDbModel { get; }

    public Database Database { get; }

    public Transaction Transaction { get; }

    public CancellationToken CancellationToken { get; }

    public AgentRecommendationsResponse AIResponse { get; }
}
