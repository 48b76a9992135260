using RDPConnManager.Wpf.ViewModels.Wizards;

namespace RDPConnManager.Tests.Looks;

public class WizardTests
{
    [Fact]
    public void FieldErrorsReportOnlyRealChangesAndClearing()
    {
        var errors = new FieldErrors();
        var raised = 0;
        errors.PropertyChanged += (_, _) => raised++;

        Assert.False(errors.Set("login", "Required"));
        Assert.True(errors.Any);
        Assert.Equal("Required", errors["login"]);
        var afterFirst = raised;
        errors.Set("login", "Required");
        Assert.Equal(afterFirst, raised);

        Assert.True(errors.Set("login", null));
        Assert.False(errors.Any);
        Assert.Null(errors["login"]);
        Assert.True(errors.Set("never", null));
    }
}
