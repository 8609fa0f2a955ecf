$(function () {
    // The connection form goes to /connection/set; its JSON answer is shown back in the form.
    $('#connectionForm').on('submit', function (event) {
        event.preventDefault();
        var $result = $('#connectionResult').removeClass('text-success text-danger').text('Connecting…');
        $.post('/connection/set', $(this).serialize())
            .done(function (data) {
                $('#serverUrl').val(data.serverUrl);
                $('#login').val(data.login);
                $('#password').val('');
                $('#lblServerUrl').text(data.serverUrl);
                $('#lblLogin').text(data.login);
                $result.addClass('text-success').text('Connection set: ' + data.serverUrl + ' (' + data.login + ')');
            })
            .fail(function (xhr) {
                $result.addClass('text-danger').text(xhr.responseText || 'The connection could not be set');
            });
    });

    $('#btnReindex').on('click', function () {
        var $result = $('#reindexResult').removeClass('text-success text-danger');
        $.post('/reindex')
            .done(function () { $result.addClass('text-success').text('Index started'); })
            .fail(function (xhr) { $result.addClass('text-danger').text(xhr.responseText || 'The index could not be started'); });
    });
});
