@* A greeting page *@
@Code
    Dim name = "World"
End Code
<h1>Hello @name!</h1>
<p>@(name.Length) letters, shouted: @name.ToUpper()</p>
