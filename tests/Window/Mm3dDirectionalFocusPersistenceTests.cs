/*
 * Checks ValidateJsonBudget on generated JSON. Eight thousand empty rows under PlaneFocusDrafts
 * pass, and nine thousand throw InvalidDataException. Nine thousand rows under another key pass,
 * so only plane focus draft rows count.
 */
using System.IO;
using System.Linq;
using TELVIBEX.Window.SystemParameters;
using Xunit;

namespace TELVIBEX.Tests.Window;

public class Mm3dDirectionalFocusPersistenceTests
{
    [Fact]
    public void SavedFocusDraftsPastTheCalibrationMemoryBudgetAreRefusedAndOnlyDraftRowsCount()
    {
        static string Json(string name, int rows) =>
            "{\"DirectionalFocus\":{},\"" + name + "\":[{\"Rows\":[" + string.Join(",", Enumerable.Repeat("{}", rows)) + "]}]}";

        Mm3dDirectionalFocusPersistence.ValidateJsonBudget(Json("PlaneFocusDrafts", 8000));
        Assert.Throws<InvalidDataException>(() => Mm3dDirectionalFocusPersistence.ValidateJsonBudget(Json("PlaneFocusDrafts", 9000)));
        Mm3dDirectionalFocusPersistence.ValidateJsonBudget(Json("OtherDrafts", 9000));
    }
}
