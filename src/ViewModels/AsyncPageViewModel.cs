/*
 * Base for page view models that report one operation at a time through three bindable properties.
 * BeginOperation clears any earlier error and sets busy; CompleteOperation and FailOperation both
 * clear busy, and FailOperation also stores the error with a fixed status. The setters are
 * protected, so only subclasses change these values.
 */
namespace GalnoNor.Optimizer.ViewModels;

public abstract class AsyncPageViewModel : ViewModelBase
{
    private bool _isBusy;
    private string _statusText = string.Empty;
    private string _errorText = string.Empty;

    public bool IsBusy
    {
        get => _isBusy;
        protected set => SetProperty(ref _isBusy, value);
    }

    public string StatusText
    {
        get => _statusText;
        protected set => SetProperty(ref _statusText, value);
    }

    public string ErrorText
    {
        get => _errorText;
        protected set => SetProperty(ref _errorText, value);
    }

    public void BeginOperation(string status)
    {
        ErrorText = string.Empty;
        StatusText = status;
        IsBusy = true;
    }

    public void CompleteOperation(string status)
    {
        StatusText = status;
        IsBusy = false;
    }

    public void FailOperation(string error)
    {
        ErrorText = error;
        StatusText = "Operation needs review";
        IsBusy = false;
    }
}
