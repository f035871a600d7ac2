$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$null = [Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
$null = [Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType = WindowsRuntime]
$null = [Windows.Graphics.Imaging.BitmapEncoder, Windows.Graphics, ContentType = WindowsRuntime]
$asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() |
    Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 }
$asOperation = $asTask | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' }
$asAction = $asTask | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncAction' }
function Await($operation, [Type] $type) {
    $task = $asOperation.MakeGenericMethod($type).Invoke($null, @($operation))
    $task.Wait()
    $task.Result
}
function Decode([string] $value) {
    [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($value))
}
while ($null -ne ($line = [Console]::In.ReadLine())) {
    $paths = $line.Trim([char]0xFEFF).Split(' ')
    $part = $null
    try {
        $pdf = Decode $paths[0]
        $png = Decode $paths[1]
        $part = $png + '.part'
        $file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync($pdf)) ([Windows.Storage.StorageFile])
        $document = Await ([Windows.Data.Pdf.PdfDocument]::LoadFromFileAsync($file)) ([Windows.Data.Pdf.PdfDocument])
        $page = $document.GetPage(0)
        $options = New-Object Windows.Data.Pdf.PdfPageRenderOptions
        $options.DestinationWidth = 320
        $options.BitmapEncoderId = [Windows.Graphics.Imaging.BitmapEncoder]::PngEncoderId
        $output = [IO.File]::Create($part)
        try {
            $asAction.Invoke($null, @($page.RenderToStreamAsync(
                [IO.WindowsRuntimeStreamExtensions]::AsRandomAccessStream($output), $options))).Wait()
        } finally {
            $output.Dispose()
            $page.Dispose()
        }
        Move-Item -LiteralPath $part -Destination $png -Force
        [Console]::Out.WriteLine('ok')
    } catch {
        if ($part) { Remove-Item -LiteralPath $part -Force -ErrorAction SilentlyContinue }
        [Console]::Out.WriteLine('failed')
    }
    [Console]::Out.Flush()
}
