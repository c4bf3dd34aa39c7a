/*
 * Provides a numeric spin-box control: NumInput is a RangeBase whose default template is a
 * NumInputVisual, a grid holding a TextBox and two arrow RepeatButtons. The TextBox text is bound
 * two-way to NumInput.Value through DoubleToStringConverter, which formats with Format and
 * IsInteger and, on the way back, parses and rejects values outside Minimum..Maximum. Keyboard,
 * mouse-wheel, button and paste handlers filter characters or step Value by SmallChange or
 * LargeChange. Every handler reaches the NumInput through TemplatedParent, so the visual only acts
 * when it is the root of a NumInput template.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Text;
using System.Windows.Data;
using System.Globalization;

namespace Common.Windows
{
  /// <summary>
  /// Template visual for NumInput, hidden from designers; it is created by the NumInput default
  /// template and reaches its owner through TemplatedParent and RelativeSource bindings.
  /// </summary>
  [DesignTimeVisible(false)]
  public class NumInputVisual : Grid
  {
    /// <summary>
    /// Holds the number as text; its Text is the only two-way link between the visual and
    /// NumInput.Value.
    /// </summary>
    private TextBox m_TextBox;
    private RepeatButton m_UpButton;
    private RepeatButton m_DownButton;
    /// <summary>
    /// Second grid column holding both arrow buttons, so ShowButton can hide them together.
    /// </summary>
    private Grid m_ButtonContainer;

    /// <summary>
    /// Builds a two-column layout, with the TextBox in the star-sized column 0 and the buttons in
    /// the Auto-sized column 1, then wires the bindings that tie each part to the enclosing
    /// NumInput.
    /// </summary>
    public NumInputVisual()
    {
      ColumnDefinitions.Add(new ColumnDefinition());
      ColumnDefinition btnColDef = new ColumnDefinition();
      btnColDef.Width = new GridLength(0, GridUnitType.Auto);
      ColumnDefinitions.Add(btnColDef);

      // Every binding to the owner uses this source, which finds the nearest NumInput ancestor of
      // the element being bound.
      RelativeSource source = new RelativeSource(
        RelativeSourceMode.FindAncestor,
        typeof(NumInput),
        1);

      Binding binding;

      //
      // Build TextBox containing the actual number.
      // 
      m_TextBox = new TextBox();
      m_TextBox.ContextMenu = null; // suppress context menu
      m_TextBox.GotFocus += new RoutedEventHandler(TextBox_GotFocus);
      m_TextBox.LostFocus += new RoutedEventHandler(TextBox_LostFocus);
      m_TextBox.PreviewTextInput += new TextCompositionEventHandler(TextBox_PreviewTextInput);
      m_TextBox.PreviewKeyDown += new KeyEventHandler(TextBox_PreviewKeyDown);
      m_TextBox.PreviewMouseWheel += new MouseWheelEventHandler(TextBox_MouseWheel);
      Children.Add(m_TextBox);
      // Turns off input method editors for the TextBox, so characters arrive as plain text input
      // and pass through the PreviewTextInput filter below.
      System.Windows.Input.InputMethod.SetIsInputMethodEnabled(m_TextBox, false);

      // Bind to NumInput 'Value'
      binding = new Binding();
      binding.Path = new PropertyPath(NumInput.ValueProperty);
      // The converter gets this visual so it can read Format, IsInteger, Minimum and Maximum from
      // the templated parent on each conversion.
      binding.Converter = new DoubleToStringConverter(this);
      binding.Mode = BindingMode.TwoWay;
      binding.RelativeSource = source;
      // Each keystroke pushes the text back to Value at once, rather than waiting for focus to
      // leave.
      binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
      // If the converter throws, for example Int64.Parse on formatted text, the binding reports a
      // validation error instead of the exception escaping.
      binding.ValidationRules.Add(new ExceptionValidationRule());
      BindingOperations.SetBinding(m_TextBox, TextBox.TextProperty, binding);

      // Bind to NumInput 'TextBoxMargin'
      binding = new Binding();
      binding.Path = new PropertyPath(NumInput.TextBoxMarginProperty);
      binding.RelativeSource = source;
      binding.Mode = BindingMode.OneWay;
      BindingOperations.SetBinding(m_TextBox, FrameworkElement.MarginProperty, binding);

      // Bind to NumInput 'Foreground'
      binding = new Binding();
      binding.Path = new PropertyPath(Control.ForegroundProperty);
      binding.Mode = BindingMode.OneWay;
      binding.RelativeSource = source;
      BindingOperations.SetBinding(m_TextBox, Control.ForegroundProperty, binding);

      // Bind to NumInput 'Background'
      binding = new Binding();
      binding.Path = new PropertyPath(Control.BackgroundProperty);
      binding.Mode = BindingMode.OneWay;
      binding.RelativeSource = source;
      BindingOperations.SetBinding(m_TextBox, Control.BackgroundProperty, binding);

      //
      // Build up/down button.
      // 
      m_ButtonContainer = new Grid();
      // Column 1 is Auto-sized, so its width follows the button widths set below.
      Grid.SetColumn(m_ButtonContainer, 1);

      m_ButtonContainer.RowDefinitions.Add(new RowDefinition());
      m_ButtonContainer.RowDefinitions.Add(new RowDefinition());
      Children.Add(m_ButtonContainer);

      m_UpButton = new RepeatButton();
      // Buttons cannot take focus, so clicking them leaves the caret and keyboard handling in the
      // TextBox.
      m_UpButton.Focusable = false;
      m_UpButton.Click += new RoutedEventHandler(ClickUp);
      m_UpButton.Content = new UpArrow();
      binding = new Binding();
      // Width follows the button's own rendered height, so the up button is square.
      binding.Source = m_UpButton;
      binding.Path = new PropertyPath(FrameworkElement.ActualHeightProperty);
      binding.Mode = BindingMode.OneWay;
      BindingOperations.SetBinding(m_UpButton, FrameworkElement.WidthProperty, binding);
      m_ButtonContainer.Children.Add(m_UpButton);

      m_DownButton = new RepeatButton();
      m_DownButton.Focusable = false;
      m_DownButton.Click += new RoutedEventHandler(ClickDown);
      m_DownButton.Content = new DownArrow();
      Grid.SetRow(m_DownButton, 1);
      m_ButtonContainer.Children.Add(m_DownButton);

      // The down button also takes its width from the up button's height, so both buttons share
      // one square size and line up in the column.
      binding = new Binding();
      binding.Source = m_UpButton;
      binding.Path = new PropertyPath(FrameworkElement.ActualHeightProperty);
      binding.Mode = BindingMode.OneWay;
      BindingOperations.SetBinding(m_DownButton, FrameworkElement.WidthProperty, binding);

      // Decide whether to show or hide the up/down button.
      binding = new Binding();
      // Copies NumInput.ShowButton onto this visual's own ShowButton, whose change callback shows
      // or hides the button container.
      binding.Path = new PropertyPath(NumInput.ShowButtonProperty);
      binding.Mode = BindingMode.OneWay;
      binding.RelativeSource = source;
      BindingOperations.SetBinding(this, NumInputVisual.ShowButtonProperty, binding);
    }

    /// <summary>
    /// Local mirror of NumInput.ShowButton; it exists so a change callback can react to the owner's
    /// setting.
    /// </summary>
    public static readonly DependencyProperty ShowButtonProperty = DependencyProperty.Register(
      "ShowButton",
      typeof(Boolean),
      typeof(NumInputVisual),
      new FrameworkPropertyMetadata(
        true,
        ShowButtonPropertyChanged));

    public bool ShowButton
    {
      get { return (Boolean)GetValue(ShowButtonProperty); }
      set { SetValue(ShowButtonProperty, value); }
    }

    private static void ShowButtonPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      // Hidden rather than Collapsed keeps the container's layout space, so the Auto column stays
      // the same width when the buttons are hidden.
      if ((bool)e.NewValue)
      {
        ((NumInputVisual)d).m_ButtonContainer.Visibility = Visibility.Visible;
      }
      else
      {
        ((NumInputVisual)d).m_ButtonContainer.Visibility = Visibility.Hidden;
      }
    }

    #region up/down buttons

    /// <summary>
    /// Shared sizing for the arrow glyphs: they request a square as large as the smaller side of
    /// the available space.
    /// </summary>
    private class BaseArrow : Control
    {
      //
      // The size this arrow wants to be, sized as a square.
      // 
      protected override Size MeasureOverride(
         Size constraint)
      {
        // Example: a 20x12 constraint gives a 12x12 request; a 12x20 constraint also gives 12x12.
        if (constraint.Width > constraint.Height)
        {
          return (new Size(constraint.Height, constraint.Height));
        }
        else
        {
          return (new Size(constraint.Width, constraint.Width));
        }
      }

      /// <summary>
      /// Takes all of the space offered, so RenderSize in OnRender is the full arranged area.
      /// </summary>
      protected override Size ArrangeOverride(Size arrangeBounds)
      {
        return (arrangeBounds);
      }
    }

    /// <summary>
    /// Draws a filled upward triangle in the Foreground brush, with no outline.
    /// </summary>
    private class UpArrow : BaseArrow
    {
      protected override void OnRender(
        DrawingContext drawingContext
        )
      {
        double height;
        double width;
        double halfWidth;
        double halfHeight;

        height = RenderSize.Height;
        if (height < 0.0)
        {
          height = 0;
        }

        width = RenderSize.Width;
        if (width < 0.0)
        {
          width = 0;
        }
        // Negative sizes are clamped to zero and the horizontal centre is floored to a whole unit.
        // Example: RenderSize 12x12 gives halfWidth 6 and halfHeight 6, so the triangle runs from
        // (6,0) to (12,12) to (0,12).
        width = Math.Floor(width / 2);
        halfWidth = width;
        halfHeight = Math.Floor(height / 2);

        PathFigure figure = new PathFigure();
        figure.StartPoint = new Point(halfWidth, 0);
        PathSegmentCollection collection = new PathSegmentCollection();
        // The base spans halfHeight on each side of centre, so the triangle is as wide as it is
        // tall, whatever the width.
        collection.Add(new LineSegment(new Point(halfWidth + halfHeight, height), true /* IsStroked */));
        collection.Add(new LineSegment(new Point(halfWidth - halfHeight, height), true /* IsStroked */));
        figure.Segments = collection;
        PathGeometry geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        drawingContext.DrawGeometry(
          Foreground,
          null /* no pen */,
          geometry);
      }
    }

    /// <summary>
    /// Mirror of UpArrow: the apex sits at the bottom centre and the base runs along the top edge.
    /// </summary>
    private class DownArrow : BaseArrow
    {
      protected override void OnRender(
        DrawingContext drawingContext
        )
      {
        double height;
        double width;
        double halfWidth;
        double halfHeight;

        height = RenderSize.Height;
        if (height < 0.0)
        {
          height = 0;
        }

        width = RenderSize.Width;
        if (width < 0.0)
        {
          width = 0;
        }
        width = Math.Floor(width / 2);
        halfWidth = width;
        halfHeight = Math.Floor(height / 2);

        PathFigure figure = new PathFigure();
        // Example: RenderSize 12x12 gives the points (6,12), (12,0) and (0,0).
        figure.StartPoint = new Point(halfWidth, height);
        PathSegmentCollection collection = new PathSegmentCollection();
        collection.Add(new LineSegment(new Point(halfWidth + halfHeight, 0), true /* IsStroked */));
        collection.Add(new LineSegment(new Point(halfWidth - halfHeight, 0), true /* IsStroked */));
        figure.Segments = collection;
        PathGeometry geometry = new PathGeometry();
        geometry.Figures.Add(figure);

        drawingContext.DrawGeometry(
          Foreground,
          null /* no pen */,
          geometry);
      }
    }

    #endregion

    #region Convenience operations

    /// <summary>
    /// Setting Value refreshes the TextBox through the binding's Convert, and the caret is then
    /// moved after the new text so further typing appends to it.
    /// </summary>
    private void SetNewValue(NumInput numinput, double value)
    {
      numinput.Value = value;

      // Place caret at end of text
      m_TextBox.Select(m_TextBox.Text.Length, 0);
    }

    /// <summary>
    /// Forces the TextBox text to be rewritten from the current Value. Text that did not convert
    /// back, such as an out-of-range number, is replaced by the formatted last accepted value.
    /// </summary>
    private void UpdateTarget()
    {
      BindingExpression be = BindingOperations.GetBindingExpression(m_TextBox, TextBox.TextProperty);
      if (be != null)
      {
        be.UpdateTarget();
      }

      // Place caret at end of text
      m_TextBox.Select(m_TextBox.Text.Length, 0);
    }

    /// <summary>
    /// Steps up by SmallChange; RangeBase coerces Value into Minimum..Maximum, so a click at the
    /// limit leaves the value at the limit.
    /// </summary>
    private void ClickUp(object sender, RoutedEventArgs e)
    {
      NumInput numinput = (NumInput)TemplatedParent;
      if (numinput == null)
        return;

      SetNewValue(numinput, numinput.Value + numinput.SmallChange);
    }

    private void ClickDown(object sender, RoutedEventArgs e)
    {
      NumInput numinput = (NumInput)TemplatedParent;
      if (numinput == null)
        return;

      SetNewValue(numinput, numinput.Value - numinput.SmallChange);
    }

    //
    // Disallows pasting improper text into the control.
    // 
    private void TextBox_PreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
      // Handlers return quietly when the visual is not inside a NumInput template.
      NumInput numinput = (NumInput)TemplatedParent;
      if (numinput == null)
        return;

      // Only Paste is intercepted; other commands, such as Copy and Cut, run normally.
      if (e.Command == ApplicationCommands.Paste)
      {
        e.Handled = true;

        // Only Unicode text on the clipboard is used; when none is returned, the paste is
        // swallowed without changing anything.
        string clipboard = Clipboard.GetText(TextDataFormat.UnicodeText);
        if (clipboard == null)
          return;

        int selectionStart = m_TextBox.SelectionStart;
        int selectionLength = m_TextBox.SelectionLength;

        string left;
        string right;

        // Splits the current text around the selection, so the pasted characters replace the
        // selected text. With no selection, the split falls at the caret.
        if (selectionLength > 0)
        {
          left = m_TextBox.Text.Substring(0, selectionStart);
          right = m_TextBox.Text.Substring(selectionStart + selectionLength);
        }
        else if (selectionLength < 0)
        {
          left = m_TextBox.Text.Substring(0, selectionStart + selectionLength);
          right = m_TextBox.Text.Substring(selectionStart);
        }
        else
        {
          left = m_TextBox.Text.Substring(0, selectionStart);
          right = m_TextBox.Text.Substring(selectionStart);
        }

        StringBuilder sb = new StringBuilder();
        sb.Append(left);

        // Integer mode keeps only the digits 0 to 9 from the clipboard. A minus sign is dropped
        // here, even though typing it is allowed.
        if (numinput.IsInteger)
        {
          for (int i = 0; i < clipboard.Length; i++)
          {
            // copy digits if they are valid.
            if (clipboard[i] >= '0' && clipboard[i] <= '9')
            {
              sb.Append(clipboard[i]);
            }
          }
        }
        else
        {
          // Can only copy one decimal point.
          bool hasDecimalPoint = ((left.IndexOf('.') >= 0) || (right.IndexOf('.') >= 0));
          // A decimal point is kept only if neither the surrounding text nor an earlier clipboard
          // character already has one. Example: text "12.5" with "2." selected gives left "1" and
          // right "5"; pasting "a3.4" appends "3.4", so the text becomes "13.45" and the caret
          // sits at 4.
          for (int i = 0; i < clipboard.Length; i++)
          {
            // copy digits if they are valid.
            if (clipboard[i] >= '0' && clipboard[i] <= '9')
            {
              sb.Append(clipboard[i]);
            }
            else if (clipboard[i] == '.' && !hasDecimalPoint)
            {
              hasDecimalPoint = true;
              sb.Append('.');
            }
          }
        }

        // If no clipboard character survived the filter, the text is left unchanged.
        if (sb.Length == left.Length)
          return;

        // The caret goes right after the pasted part, before the kept right-hand text.
        selectionStart = sb.Length;

        sb.Append(right);
        m_TextBox.Text = sb.ToString();
        m_TextBox.Select(selectionStart, 0);
      }
    }

    /// <summary>
    /// The paste filter is attached only while the TextBox has focus and is removed again in
    /// LostFocus, so handlers do not pile up over repeated focus changes.
    /// </summary>
    private void TextBox_GotFocus(object sender, RoutedEventArgs e)
    {
      // Place caret at end of text
      m_TextBox.Select(m_TextBox.Text.Length, 0);

      // To support paste
      CommandManager.AddPreviewExecutedHandler(this, TextBox_PreviewExecuted);
    }

    /// <summary>
    /// On leaving the box, any text that failed to convert is replaced by the formatted current
    /// Value.
    /// </summary>
    private void TextBox_LostFocus(object sender, RoutedEventArgs e)
    {
      // To support paste
      CommandManager.RemovePreviewExecutedHandler(this, TextBox_PreviewExecuted);

      UpdateTarget();
    }

    /// <summary>
    /// Lets through only single characters that are a digit, a minus sign or, when IsInteger is
    /// false, a period; every other text input is marked handled and so never reaches the TextBox.
    /// </summary>
    void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      NumInput numinput = (NumInput)TemplatedParent;
      if (numinput == null)
        return;

      string text = e.Text;
      // Input of more than one character at a time is rejected as a whole.
      if (text.Length == 1)
      {
        if ((text[0] >= '0' && text[0] <= '9') // numbers
            || (text[0] == '-') // negative sign
            || ((text[0] == '.') && !numinput.IsInteger)) // decimal place
        {
          OnPreviewTextInput(e);
          return;
        }
      }

      e.Handled = true;
    }

    /// <summary>
    /// Keyboard shortcuts: Up or P and Down or M step by SmallChange; PageUp and PageDown step by
    /// LargeChange; Shift with PageUp or PageDown jumps to Maximum or Minimum; Enter reformats the
    /// text. Other keys pass through to the TextBox.
    /// </summary>
    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      NumInput numinput = (NumInput)TemplatedParent;
      if (numinput == null)
        return;

      switch (e.Key)
      {
        case Key.P:
        case Key.Up:
          // Steps happen only when no modifier is held, so Ctrl or Shift with these keys go on to
          // normal TextBox handling.
          if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
          {
            SetNewValue(numinput, numinput.Value + numinput.SmallChange);
            e.Handled = true;
          }
          break;
        case Key.M:
        case Key.Down:
          if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
          {
            SetNewValue(numinput, numinput.Value - numinput.SmallChange);
            e.Handled = true;
          }
          break;
        case Key.Prior:
          switch (e.KeyboardDevice.Modifiers)
          {
            case ModifierKeys.None:
              SetNewValue(numinput, numinput.Value + numinput.LargeChange);
              e.Handled = true;
              break;
            case ModifierKeys.Shift:
              SetNewValue(numinput, numinput.Maximum);
              e.Handled = true;
              break;
          }
          break;
        case Key.Next:
          switch (e.KeyboardDevice.Modifiers)
          {
            case ModifierKeys.None:
              SetNewValue(numinput, numinput.Value - numinput.LargeChange);
              e.Handled = true;
              break;
            case ModifierKeys.Shift:
              SetNewValue(numinput, numinput.Minimum);
              e.Handled = true;
              break;
          }
          break;
        // Enter commits by reformatting the text from Value; the TextBox sees no Return key.
        case Key.Return:
          UpdateTarget();
          e.Handled = true;
          break;
      }

      if (!e.Handled)
      {
        base.OnKeyDown(e);
      }
    }

    /// <summary>
    /// Each wheel notch moves Value by SmallChange, or by LargeChange while Shift is the only
    /// modifier held. Zero delta does nothing and stays unhandled.
    /// </summary>
    private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
    {
      NumInput numinput = (NumInput)TemplatedParent;
      if (numinput == null)
        return;

      if (e.Delta > 0)
      {
        if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
          SetNewValue(numinput, numinput.Value + numinput.LargeChange);
        }
        else
        {
          SetNewValue(numinput, numinput.Value + numinput.SmallChange);
        }
        e.Handled = true;
      }
      else if (e.Delta < 0)
      {
        if (Keyboard.Modifiers == ModifierKeys.Shift)
        {
          SetNewValue(numinput, numinput.Value - numinput.LargeChange);
        }
        else
        {
          SetNewValue(numinput, numinput.Value - numinput.SmallChange);
        }
        e.Handled = true;
      }
    }

    #endregion
  }

  /// <summary>
  /// Formats Value as text and parses text back to Value, reading Format, IsInteger and the range
  /// from the NumInput that owns the given visual on every call.
  /// </summary>
  public class DoubleToStringConverter : DependencyObject, IValueConverter
  {
    private NumInputVisual m_Source;

    public DoubleToStringConverter(NumInputVisual source)
    {
      m_Source = source;
    }

    /// <summary>
    /// Integer mode truncates toward zero before formatting, so 7.9 shows as 7 and -7.9 as -7. An
    /// empty Format uses the default ToString of the current culture.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter,
      CultureInfo culture)
    {
      NumInput numinput = (NumInput)m_Source.TemplatedParent;
      if (numinput.IsInteger)
      {
        if (numinput.Format != "")
          return ((long)(double)value).ToString(numinput.Format);
        else
          return ((long)(double)value).ToString();
      }
      else
      {
        if (numinput.Format != "")
          return ((double)value).ToString(numinput.Format);
        else
          return ((double)value).ToString();
      }
    }

    /// <summary>
    /// Parses with the current culture's rules. The parsed number is first rounded through Format,
    /// then accepted only if it lies within Minimum..Maximum, inclusive.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
      CultureInfo culture)
    {
      NumInput numinput = (NumInput)m_Source.TemplatedParent;

      if (numinput.IsInteger)
      {
        long lvalue;
        if (Int64.TryParse((string)value, out lvalue))
        {
          // Round-trips through Format so the stored value matches what is shown. Example: Format
          // "0.00" and input "3.14159" yield 3.14.
          if (numinput.Format != "")
            lvalue = Int64.Parse(lvalue.ToString(numinput.Format));

          if (lvalue >= numinput.Minimum && lvalue <= numinput.Maximum)
            return (double)lvalue;
        }
      }
      else
      {
        double dvalue;
        if (Double.TryParse((string)value, out dvalue))
        {
          if (numinput.Format != "")
            dvalue = Double.Parse(dvalue.ToString(numinput.Format));

          if (dvalue >= numinput.Minimum && dvalue <= numinput.Maximum)
            return dvalue;
        }
      }

      // Text that fails to parse, or that lands outside the range, returns null instead of a
      // number.
      return null;
    }
  }

  [System.Reflection.Obfuscation(Exclude = true)]
  public class NumInput : RangeBase
  {
    /// <summary>
    /// Property-grid category used for the properties this control adds.
    /// </summary>
    const string CategoryName = "NumInput";

    /// <summary>
    /// One template shared by every NumInput; its visual tree is a single NumInputVisual.
    /// </summary>
    static readonly ControlTemplate DefaultTemplate;

    /// <summary>
    /// Installs the shared template and changes RangeBase defaults: Maximum 100, LargeChange 10,
    /// SmallChange 1, and system window colours for Foreground and Background.
    /// </summary>
    static NumInput()
    {
      // Set up styling.
      DefaultTemplate = new ControlTemplate();
      DefaultTemplate.TargetType = typeof(NumInput);

      DefaultTemplate.VisualTree = new FrameworkElementFactory(typeof(NumInputVisual));

      TemplateProperty.OverrideMetadata(
        typeof(NumInput),
        new FrameworkPropertyMetadata(
          DefaultTemplate));

      // Overrides.
      FocusableProperty.OverrideMetadata(
        typeof(NumInput),
        new FrameworkPropertyMetadata(
          false));

      MaximumProperty.OverrideMetadata(
        typeof(NumInput),
        new FrameworkPropertyMetadata(
          100.0));

      LargeChangeProperty.OverrideMetadata(
        typeof(NumInput),
        new FrameworkPropertyMetadata(
          10.0));

      SmallChangeProperty.OverrideMetadata(
        typeof(NumInput),
        new FrameworkPropertyMetadata(
          1.0));

      ForegroundProperty.OverrideMetadata(
        typeof(NumInput),
        new FrameworkPropertyMetadata(
          SystemColors.WindowTextBrush));

      BackgroundProperty.OverrideMetadata(
        typeof(NumInput),
        new FrameworkPropertyMetadata(
          SystemColors.WindowBrush));
    }

    /// <summary>
    /// Assigns the shared template directly as well as through the metadata default.
    /// </summary>
    public NumInput()
    {
      Template = DefaultTemplate;
    }

    //
    // Numeric Format
    // 
    public static readonly DependencyProperty FormatProperty = DependencyProperty.Register(
      "Format",
      typeof(String),
      typeof(NumInput),
      new FrameworkPropertyMetadata(
        ""));

    [System.ComponentModel.Category(CategoryName)]
    public string Format
    {
      get { return (String)GetValue(FormatProperty); }
      set { SetValue(FormatProperty, value); }
    }

    //
    // Is the number an integer?
    // 
    public static readonly DependencyProperty IsIntegerProperty = DependencyProperty.Register(
      "IsInteger",
      typeof(Boolean),
      typeof(NumInput),
      new FrameworkPropertyMetadata(
        true,
        IsIntegerPropertyChanged));

    [Category(CategoryName)]
    public bool IsInteger
    {
      get { return (Boolean)GetValue(IsIntegerProperty); }
      set { SetValue(IsIntegerProperty, value); }
    }

    /// <summary>
    /// Whenever IsInteger changes, in either direction, Value is truncated toward zero. Example:
    /// 3.7 becomes 3, and -3.7 becomes -3.
    /// </summary>
    private static void IsIntegerPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      NumInput numinput = (NumInput)d;
      numinput.Value = (long)numinput.Value;
    }

    //
    // The Margin Property
    //
    public static readonly DependencyProperty TextBoxMarginProperty =
        DependencyProperty.Register("TextBoxMargin", typeof(Thickness), typeof(NumInput),
        new FrameworkPropertyMetadata(new Thickness(0, 3, 2, 3)));

    [Category(CategoryName)]
    public Thickness TextBoxMargin
    {
      get { return (Thickness)GetValue(TextBoxMarginProperty); }
      set { SetValue(TextBoxMarginProperty, value); }
    }

    /// <summary>
    /// Controls whether the arrow buttons are visible; NumInputVisual mirrors it through a binding
    /// and hides the button column when it is false.
    /// </summary>
    public static readonly DependencyProperty ShowButtonProperty = DependencyProperty.Register(
      "ShowButton",
      typeof(Boolean),
      typeof(NumInput),
      new FrameworkPropertyMetadata(
        true));

    [Category(CategoryName)]
    public bool ShowButton
    {
      get { return (Boolean)GetValue(ShowButtonProperty); }
      set { SetValue(ShowButtonProperty, value); }
    }
  }
}
