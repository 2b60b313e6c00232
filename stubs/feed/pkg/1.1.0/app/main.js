console.log('main 1.1.0');
