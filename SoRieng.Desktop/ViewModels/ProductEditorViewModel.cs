/*
 * Backs the add/edit product dialog. The constructor loads a product by id, or starts a new one
 * with an optional preset model, and copies its fields into bindable properties, showing zero
 * numbers as empty text. Picking or removing an image changes the stored path, and the preview is
 * reloaded after each change. Save writes the edited values onto a copy of the product, applying
 * parsing and defaults. It then resolves the category and persists inside Ui.Run, closing with the
 * saved id only on success, while Cancel closes with null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using SoRieng.Core.Data;
using SoRieng.Core.IO;
using SoRieng.Core.Util;
using SoRieng.Desktop.Services;

namespace SoRieng.Desktop.ViewModels;

// ==================== PHIẾU THÊM / SỬA SẢN PHẨM ====================

public sealed partial class ProductEditorViewModel : DialogViewModel
{
    private readonly Product _p;

    [ObservableProperty] private string _sku;
    [ObservableProperty] private string _model;
    [ObservableProperty] private string _name;
    [ObservableProperty] private string _spec;
    [ObservableProperty] private string _category;
    [ObservableProperty] private string _unit;
    [ObservableProperty] private bool _isService;
    [ObservableProperty] private bool _trackSerial;
    [ObservableProperty] private string _warrantyMonths;
    [ObservableProperty] private string _minStock;
    [ObservableProperty] private string _salePrice;
    [ObservableProperty] private string _note;
    // Ảnh sản phẩm — lưu đường dẫn vào CSDL.
    [ObservableProperty] private string _imagePath;
    [ObservableProperty] private Bitmap _image;
    [ObservableProperty] private string _error = "";

    public override string Title => _p.Id != 0 ? $"Sửa sản phẩm {_p.Model}" : "Thêm sản phẩm";
    public override double Width => 620;

    public IReadOnlyList<string> Categories { get; }
    /// <summary>Hàng (đi kho) — ngược với Dịch vụ.</summary>
    public bool IsGoods => !IsService;

    /// <param name="presetModel">Điền sẵn mã model.</param>
    public ProductEditorViewModel(long? id, string presetModel = "")
    {
        var repo = AppState.Repo;
        // An id that matches no product falls back to a blank Product instead of failing, and
        // presetModel is used only when no id is given.
        _p = id is { } x ? repo.ProductById(x) ?? new Product() : new Product { Model = presetModel };
        Categories = repo.Categories().Select(c => c.Name).ToList();

        _sku = _p.Sku;
        _model = _p.Model;
        _name = _p.Name;
        _spec = _p.Spec;
        // The stored category id is turned back into a display name, and a missing or unknown id
        // leaves the field empty.
        _category = _p.CategoryId is { } cid ? repo.Categories().FirstOrDefault(c => c.Id == cid)?.Name ?? "" : "";
        _unit = _p.Unit;
        _isService = _p.IsService;
        _trackSerial = _p.TrackSerial;
        // Zero is shown as blank rather than "0", and Save turns unparsable text back into 0
        // through the ?? 0 fallback.
        _warrantyMonths = _p.WarrantyMonths == 0 ? "" : _p.WarrantyMonths.ToString();
        _minStock = _p.MinStock == 0 ? "" : _p.MinStock.ToString();
        _salePrice = _p.SalePrice == 0 ? "" : Fmt.Num(_p.SalePrice);
        _note = _p.Note;
        _imagePath = _p.ImagePath;
        LoadImage();
    }

    /// <summary>
    /// IsGoods is computed from IsService, so its change has to be raised by hand for bindings to
    /// update.
    /// </summary>
    partial void OnIsServiceChanged(bool value) => OnPropertyChanged(nameof(IsGoods));

    /// <summary>Nạp ảnh để xem trước (null nếu chưa có/không còn file).</summary>
    private void LoadImage()
    {
        // Cleared first so a missing or unreadable file leaves no old preview; the old one is freed.
        var old = Image;
        Image = null;
        old?.Dispose();
        var file = AppState.Session.ImageFile(ImagePath);
        if (file != null && File.Exists(file)) { try { Image = new Bitmap(file); } catch { } }
    }

    [RelayCommand]
    private async Task PickImage()
    {
        var file = await Ui.PickOpenFile("Chọn ảnh sản phẩm", Ui.ImageType);
        if (file == null) return;
        // The imported file's returned path is what gets stored, not the picked file's location.
        ImagePath = AppState.Session.ImportImage(file);
        LoadImage();
    }

    [RelayCommand] private void RemoveImage() { ImagePath = ""; LoadImage(); }

    [RelayCommand]
    private async Task Save()
    {
        Error = "";
        var repo = AppState.Repo;
        var p = _p.Copy();
        p.Sku = Sku;
        p.Model = Model;
        p.Name = Name;
        p.Spec = Spec.Trim();
        // A blank unit defaults to "cái".
        p.Unit = string.IsNullOrWhiteSpace(Unit) ? "cái" : Unit.Trim();
        p.Kind = IsService ? "SERVICE" : "GOODS";
        p.TrackSerial = TrackSerial;
        p.WarrantyMonths = (int)(Csv.ParseLong(WarrantyMonths) ?? 0);
        p.MinStock = (int)(Csv.ParseLong(MinStock) ?? 0);
        p.SalePrice = Csv.ParseLong(SalePrice) ?? 0;
        p.Note = Note.Trim();
        p.ImagePath = ImagePath;   // lưu đường dẫn ảnh
        // Assigned inside the Ui.Run lambda and read only after it reports success.
        long id = 0;
        var ok = await Ui.Run(() =>
        {
            // Category creation shares the Ui.Run with the save, so a failure in either keeps the
            // dialog open.
            p.CategoryId = repo.GetOrCreateCategory(Category);
            id = repo.SaveProduct(p);
        });
        if (ok) Close(id);
    }

    [RelayCommand] private void Cancel() => Close(null);
}
