/*
 * Maps view models to views by naming convention: Match accepts any ViewModelBase, and Build
 * derives a view type name from the model's type, loads it by reflection and creates it through a
 * parameterless constructor. Every failure returns a TextBlock naming the problem rather than
 * throwing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using DralaTra.ViewModels;

namespace DralaTra;

public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;

        var fullName = param.GetType().FullName;
        if (string.IsNullOrWhiteSpace(fullName))
            return new TextBlock { Text = "Not Found: UnknownView" };

        // Every ordinal match is replaced, namespace included: DralaTra.ViewModels.MainViewModel
        // becomes DralaTra.Views.MainView.
        var name = fullName.Replace("ViewModel", "View", StringComparison.Ordinal);

        // A name without an assembly qualifier is looked up only in the calling assembly and the
        // core library, so views must live alongside this class.
        var type = Type.GetType(name);
        if (type == null)
            return new TextBlock { Text = "Not Found: " + name };
        if (!typeof(Control).IsAssignableFrom(type))
            return new TextBlock { Text = "Invalid View Type: " + name };

        return Activator.CreateInstance(type) as Control
               ?? new TextBlock { Text = "Cannot Create View: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
